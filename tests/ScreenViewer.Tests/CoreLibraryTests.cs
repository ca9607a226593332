using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ScreenViewer.Agent.Core.Services;
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Tests;

public class CoreLibraryTests
{
    private static FileSystemOperationResult Run(FileSystemOperation operation, string? destination,
        string? name = null, params string[] paths) =>
        RemoteFileSystemOperations.Execute(new FileSystemOperationRequest
        {
            Operation = operation, DestinationPath = destination, Name = name, Paths = paths.ToList()
        });

    [Fact]
    public void ListShowsSubfoldersSortedAndPropertiesSumsTheTree()
    {
        using var root = new LibTempFolder();
        Directory.CreateDirectory(root["b"]);
        Directory.CreateDirectory(root["a/inner"]);
        File.WriteAllBytes(root["a/inner/x.bin"], new byte[7]);
        File.WriteAllBytes(root["file.txt"], new byte[3]);

        var listing = Run(FileSystemOperation.List, $"\"{root.Path}\"").Listing!;
        Assert.Equal(root.Path, listing.Path);
        Assert.Equal(new[] { "a", "b" }, listing.Entries.Select(e => e.Name));

        var properties = Run(FileSystemOperation.Properties, null, null, root["a"]);
        Assert.Equal(7, properties.OutputSize);
        Assert.Equal(new[] { "inner" }, properties.Folder!.Directories);
        Assert.Throws<InvalidOperationException>(() => Run(FileSystemOperation.Properties, null, null, root["a"], root["b"]));
    }

    [Fact]
    public void CreateFolderBuildsSubfoldersBesideAnExistingName()
    {
        using var root = new LibTempFolder();
        Directory.CreateDirectory(root["New"]);
        var result = Run(FileSystemOperation.CreateFolder, root.Path, "New", "x/y", "z");
        Assert.Equal(root["New (1)"], result.OutputPath);
        Assert.True(Directory.Exists(root["New (1)/x/y"]));
        Assert.True(Directory.Exists(root["New (1)/z"]));

        Assert.Throws<InvalidDataException>(() => Run(FileSystemOperation.CreateFolder, root.Path, "Bad", "../up"));
        Assert.False(Directory.Exists(root["Bad"]));
    }

    [Fact]
    public void CompressedFolderAndFileExtractBackToTheSameTree()
    {
        using var root = new LibTempFolder();
        Directory.CreateDirectory(root["src/sub"]);
        File.WriteAllText(root["src/sub/a.txt"], "alpha");
        File.WriteAllText(root["b.txt"], "beta");
        Directory.CreateDirectory(root["out"]);

        var zip = Run(FileSystemOperation.Compress, root["out"], "pack.zip", root["src"], root["b.txt"]);
        Assert.Equal(root["out/pack.zip"], zip.OutputPath);
        using (var archive = ZipFile.OpenRead(zip.OutputPath!))
            Assert.Equal(new[] { "b.txt", "src/", "src/sub/", "src/sub/a.txt" },
                archive.Entries.Select(e => e.FullName).Order());

        var extracted = Run(FileSystemOperation.Extract, root["out"], "unpacked", zip.OutputPath!);
        Assert.Equal(9, extracted.OutputSize);
        Assert.Equal("alpha", File.ReadAllText(root["out/unpacked/src/sub/a.txt"]));
        Assert.Equal("beta", File.ReadAllText(root["out/unpacked/b.txt"]));
        Assert.DoesNotContain(Directory.GetFileSystemEntries(root["out"]), p => Path.GetFileName(p).StartsWith(".sv-"));

        Assert.Throws<IOException>(() => Run(FileSystemOperation.Compress, root["out"], "pack.zip", root["b.txt"]));
        Assert.Throws<IOException>(() => Run(FileSystemOperation.Compress, root["src/sub"], "self.zip", root["src"]));
        Assert.Throws<InvalidDataException>(() => Run(FileSystemOperation.Compress, root.Path, "pack.tar", root["b.txt"]));
    }

    [Fact]
    public void TarAndTarGzExtractIntoNewFolders()
    {
        using var root = new LibTempFolder();
        var tar = root["data.tar"];
        using (var writer = new TarWriter(File.Create(tar)))
        {
            writer.WriteEntry(new PaxTarEntry(TarEntryType.Directory, "./docs/"));
            writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "docs/readme.txt")
            {
                DataStream = new MemoryStream(Encoding.UTF8.GetBytes("tar data"))
            });
        }
        using (var input = File.OpenRead(tar))
        using (var gzip = new GZipStream(File.Create(root["data.tgz"]), CompressionLevel.Fastest))
            input.CopyTo(gzip);

        var fromTar = Run(FileSystemOperation.Extract, root.Path, "t", tar);
        Assert.Equal("tar data", File.ReadAllText(Path.Combine(fromTar.OutputPath!, "docs", "readme.txt")));
        var fromTgz = Run(FileSystemOperation.Extract, root.Path, "t", root["data.tgz"]);
        Assert.Equal(root["t (1)"], fromTgz.OutputPath);
        Assert.Equal("tar data", File.ReadAllText(root["t (1)/docs/readme.txt"]));
        Assert.Equal(4, Directory.GetFileSystemEntries(root.Path).Length);
    }

    [Theory]
    [InlineData("../escape.txt", 0)]
    [InlineData("dup.txt|DUP.txt", 0)]
    [InlineData("link", 0xA1FF)]
    public void UnsafeZipEntryIsRefusedAndLeavesNothingBehind(string names, int mode)
    {
        using var root = new LibTempFolder();
        var archive = root["bad.zip"];
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var name in names.Split('|'))
            {
                var entry = zip.CreateEntry(name);
                entry.ExternalAttributes = mode << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write("x");
            }
        Directory.CreateDirectory(root["out"]);

        Assert.Throws<InvalidDataException>(() => Run(FileSystemOperation.Extract, root["out"], "bad", archive));
        Assert.Empty(Directory.GetFileSystemEntries(root["out"]));
        Assert.False(File.Exists(root["escape.txt"]));
        Assert.Throws<InvalidDataException>(() => Run(FileSystemOperation.Extract, root["out"], "bad", root["bad.rar"]));
    }

    private sealed class Receiver : IDisposable
    {
        public LibTempFolder Folder { get; } = new();
        public LibManualClock Clock { get; } = new();
        public List<(string Method, FileTransferFailureInfo Info)> Reports { get; } = new();
        public FileUploadReceiver Service { get; }

        public Receiver() => Service = new FileUploadReceiver(NullLogger.Instance,
            requested => requested ?? Folder["default"],
            (method, info) => { Reports.Add((method, (FileTransferFailureInfo)info)); return Task.CompletedTask; },
            Clock);

        public Task BeginAsync(string id, string name, long size, string? destination = null) =>
            Service.BeginIncomingAsync(new FileTransferRequest
            {
                TransferId = id, FileName = name, FileSize = size, DestinationPath = destination
            });

        public Task ChunkAsync(string id, int index, string text, bool last = false) =>
            Service.HandleIncomingChunkAsync(new FileTransferChunk
            {
                TransferId = id, ChunkIndex = index, Data = Encoding.UTF8.GetBytes(text), IsLast = last
            });

        public void Dispose() => Folder.Dispose();
    }

    [Fact]
    public async Task UploadIsReceivedIntoTheResolvedFolder()
    {
        using var r = new Receiver();
        await r.BeginAsync("up-1", "notes.txt", 8);
        await r.ChunkAsync("up-1", 0, "abcd");
        await r.ChunkAsync("UP-1", 1, "efgh", last: true);
        await r.Service.CompleteIncomingAsync("up-1");

        Assert.Equal("abcdefgh", File.ReadAllText(r.Folder["default/notes.txt"]));
        Assert.Single(Directory.GetFileSystemEntries(r.Folder["default"]));
        Assert.Empty(r.Reports);
        // The transfer is gone once complete: a late timeout or repeat completion does nothing.
        r.Clock.Advance(TimeSpan.FromHours(1));
        await r.Service.CompleteIncomingAsync("up-1");
        Assert.Empty(r.Reports);
    }

    [Fact]
    public async Task BrokenUploadIsReportedAsFailedAndDiscarded()
    {
        using var r = new Receiver();
        await r.BeginAsync("bad-name", "..", 1, r.Folder.Path);
        await r.BeginAsync("gap", "gap.txt", 8, r.Folder.Path);
        await r.ChunkAsync("gap", 1, "abcd");
        await r.BeginAsync("short", "short.txt", 8, r.Folder.Path);
        await r.ChunkAsync("short", 0, "abcd");
        await r.Service.CompleteIncomingAsync("short");
        await r.BeginAsync("idle", "idle.txt", 8, r.Folder.Path);
        r.Clock.Advance(TimeSpan.FromMinutes(3));

        Assert.All(r.Reports, report =>
        {
            Assert.Equal("FileTransferFailed", report.Method);
            Assert.Equal("upload", report.Info.Direction);
            Assert.NotEmpty(report.Info.ErrorMessage);
        });
        Assert.Equal(new[] { "bad-name", "gap", "short", "idle" }, r.Reports.Select(x => x.Info.TransferId));
        Assert.Equal("idle.txt", r.Reports[3].Info.FileName);
        Assert.Contains("timed out", r.Reports[3].Info.ErrorMessage);
        Assert.Empty(Directory.GetFileSystemEntries(r.Folder.Path));

        // Chunks for a dropped transfer are ignored rather than reported again.
        await r.ChunkAsync("gap", 0, "abcd");
        Assert.Equal(4, r.Reports.Count);
    }

    [Fact]
    public async Task CancelAndAbortDiscardStagedUploadsSilently()
    {
        using var r = new Receiver();
        await r.BeginAsync("c", "c.txt", 4, r.Folder.Path);
        await r.BeginAsync("a1", "a1.txt", 4, r.Folder.Path);
        await r.BeginAsync("a2", "a2.txt", 4, r.Folder.Path);
        await r.ChunkAsync("a1", 0, "ab");
        Assert.Equal(3, Directory.GetFileSystemEntries(r.Folder.Path).Length);

        await r.Service.CancelIncomingAsync("c");
        Assert.Equal(2, Directory.GetFileSystemEntries(r.Folder.Path).Length);
        r.Service.AbortIncomingTransfers();
        Assert.Empty(Directory.GetFileSystemEntries(r.Folder.Path));
        await r.ChunkAsync("a1", 1, "cd", last: true);
        await r.Service.CompleteIncomingAsync("a1");
        Assert.Empty(Directory.GetFileSystemEntries(r.Folder.Path));
        Assert.Empty(r.Reports);
    }

    [Fact]
    public async Task LocalUploadAndDownloadCopyFilesAndReportMissingSources()
    {
        using var r = new Receiver();
        File.WriteAllText(r.Folder["local.txt"], "payload");
        Assert.True(await r.Service.UploadFileAsync(r.Folder["local.txt"], r.Folder["remote/copy.txt"]));
        Assert.True(await r.Service.DownloadFileAsync(r.Folder["remote/copy.txt"], r.Folder["back.txt"]));
        Assert.Equal("payload", File.ReadAllText(r.Folder["back.txt"]));
        Assert.False(await r.Service.DownloadFileAsync(r.Folder["missing.txt"], r.Folder["never.txt"]));
        Assert.False(File.Exists(r.Folder["never.txt"]));
    }
}
