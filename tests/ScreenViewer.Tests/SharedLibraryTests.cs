using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Protocol;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Security;
using ScreenViewer.Shared.Utils;

namespace ScreenViewer.Tests;

/// <summary>A clock that moves only when told and then fires every timer it created.</summary>
internal sealed class LibManualClock : TimeProvider
{
    private readonly List<(TimerCallback Callback, object? State)> _timers = new();
    private long _now;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => _now;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        _timers.Add((callback, state));
        return new Timer();
    }

    public void Advance(TimeSpan by)
    {
        _now += by.Ticks;
        foreach (var (callback, state) in _timers.ToArray()) callback(state);
    }

    private sealed class Timer : ITimer
    {
        public bool Change(TimeSpan dueTime, TimeSpan period) => true;
        public void Dispose() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

internal sealed class LibTempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sv-test-").FullName;
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public class SharedLibraryTests
{
    [Fact]
    public void AesGcmRoundTripsAndRejectsTamperedData()
    {
        var key = Encryption.GenerateSessionKey();
        var sealedData = Encryption.EncryptAesGcm(Encoding.UTF8.GetBytes("hello"), key);
        Assert.Equal(12 + 5 + 16, sealedData.Length);
        Assert.Equal("hello", Encoding.UTF8.GetString(Encryption.DecryptAesGcm(sealedData, key)));

        sealedData[13] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Encryption.DecryptAesGcm(sealedData, key));
        Assert.ThrowsAny<CryptographicException>(() =>
            Encryption.DecryptAesGcm(Encryption.EncryptAesGcm([1, 2], key), Encryption.GenerateSessionKey()));
        Assert.Throws<ArgumentException>(() => Encryption.DecryptAesGcm(new byte[27], key));
    }

    [Theory]
    [InlineData("Abcdefgh1!xy", true)]
    [InlineData("abcdefgh1!xy", false)]
    [InlineData("Abc1!", false)]
    public void UnattendedPasswordNeedsLengthAndFourCharacterKinds(string password, bool valid) =>
        Assert.Equal(valid, PasswordGenerator.ValidateUnattendedPassword(password));

    private static UpdateManifest Manifest() => new()
    {
        Version = "3.1.0", Channel = "Stable", DownloadUrl = "https://broker.test/agent.zip",
        Sha256Hash = "ABCDEF", SizeBytes = 1234, IsMandatory = true,
        PublishedAt = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), ReleaseNotes = "a\r\nb"
    };

    [Fact]
    public void SignedManifestVerifiesWithTheLoadedPublicKeyAndFailsWhenTampered()
    {
        using var key = RSA.Create(2048);
        var manifest = Manifest();
        manifest.Signature = UpdateSignature.SignManifest(manifest, key);
        Assert.True(UpdateSignature.TryLoadPublicKey(key.ExportSubjectPublicKeyInfoPem(), out var publicKey, out _));
        using (publicKey)
        {
            Assert.True(UpdateSignature.VerifyManifest(manifest, publicKey!, out var error), error);
            // Channel case and line endings are normalised before signing.
            manifest.Channel = "stable";
            manifest.ReleaseNotes = "a\nb";
            Assert.True(UpdateSignature.VerifyManifest(manifest, publicKey!, out _));

            manifest.DownloadUrl = "https://evil.test/agent.zip";
            Assert.False(UpdateSignature.VerifyManifest(manifest, publicKey!, out error));
            Assert.Equal("Signature verification failed", error);
            manifest.SignatureAlgorithm = "rsa-sha1";
            Assert.False(UpdateSignature.VerifyManifest(manifest, publicKey!, out error));
            Assert.StartsWith("Unsupported signature algorithm", error);
            manifest.Signature = " ";
            Assert.False(UpdateSignature.VerifyManifest(manifest, publicKey!, out error));
            Assert.Equal("Manifest signature is missing", error);
        }
    }

    [Theory]
    [InlineData("3.0.0.3", "3.0.0", true)]
    [InlineData("3.0", "3.0.0.0", false)]
    [InlineData("garbage", "1.0", false)]
    [InlineData("1.0", null, false)]
    public void IsNewerComparesAllFourComponents(string? available, string? current, bool newer) =>
        Assert.Equal(newer, VersionComparison.IsNewer(available, current));

    [Fact]
    public void IsAtLeastRefusesUnknownVersionsAndDisplayDropsOnlyTheZeroTail()
    {
        Assert.True(VersionComparison.IsAtLeast(" 1.2 ", "1.2.0.0"));
        Assert.False(VersionComparison.IsAtLeast(null, "1.0"));
        Assert.Equal("1.2", VersionComparison.NormalizeForDisplay("1.2.0.0"));
        Assert.Equal("1.2.0.4", VersionComparison.NormalizeForDisplay("1.2.0.4"));
    }

    [Theory]
    [InlineData("../outside")]
    [InlineData("/etc/passwd")]
    public void WithinRefusesPathsThatEscapeTheRoot(string relative)
    {
        using var root = new LibTempFolder();
        Assert.Throws<InvalidDataException>(() => FolderTransferPaths.Within(root.Path, relative));
    }

    [Fact]
    public void FolderIsReadAsManifestAndCreatedBesideExistingNames()
    {
        using var root = new LibTempFolder();
        var source = Directory.CreateDirectory(root["src"]).FullName;
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllBytes(Path.Combine(source, "sub", "a.bin"), new byte[10]);
        File.WriteAllBytes(Path.Combine(source, "b.bin"), new byte[5]);

        var manifest = FolderTransferPaths.Read(source);
        Assert.Equal("src", manifest.Name);
        Assert.Equal(new[] { "sub" }, manifest.Directories);
        Assert.Equal(new[] { "b.bin", "sub/a.bin" }, manifest.Files.Select(f => f.RelativePath).Order());
        Assert.Equal(15, manifest.TotalBytes);
        FolderTransferPaths.Validate(manifest);
        Assert.Equal(Path.Combine(source, "sub", "a.bin"), FolderTransferPaths.Within(source, "sub\\a.bin"));

        Assert.Equal(root["src (1)"], FolderTransferPaths.CreateNewFolder(root.Path, "src"));
    }

    [Fact]
    public void ManifestWithFileAsParentOrWrongTotalIsRefused()
    {
        var manifest = new FolderTransferManifest { Name = "x", TotalBytes = 1 };
        manifest.Files.Add(new FolderTransferFile { RelativePath = "a", Size = 1 });
        manifest.Files.Add(new FolderTransferFile { RelativePath = "a/b", Size = 0 });
        Assert.Throws<InvalidDataException>(() => FolderTransferPaths.Validate(manifest));
        manifest.Files.RemoveAt(1);
        manifest.TotalBytes = 2;
        Assert.Throws<InvalidDataException>(() => FolderTransferPaths.Validate(manifest));
    }

    private static FileTransferChunk Chunk(int index, string text, bool last = false) =>
        new() { TransferId = "t", ChunkIndex = index, Data = Encoding.UTF8.GetBytes(text), IsLast = last };

    [Fact]
    public void IncomingTransferWritesChunksAndCompletesBesideAnExistingFile()
    {
        using var folder = new LibTempFolder();
        File.WriteAllText(folder["report.txt"], "old");
        using var transfer = IncomingFileTransfer.InFolder(folder.Path, "report.txt", 11);
        Assert.True(transfer.Append(Chunk(0, "hello ")));
        Assert.False(transfer.Append(Chunk(0, "hello ")));
        Assert.True(transfer.Append(Chunk(1, "world", last: true)));
        Assert.True(transfer.Complete());

        Assert.Equal(folder["report (1).txt"], transfer.SavePath);
        Assert.Equal("hello world", File.ReadAllText(transfer.SavePath));
        Assert.Equal("old", File.ReadAllText(folder["report.txt"]));
        Assert.Equal(2, Directory.GetFiles(folder.Path).Length);
    }

    [Fact]
    public void IncomingTransferRefusesOutOfOrderOrOversizedChunksAndCleansUp()
    {
        using var folder = new LibTempFolder();
        var transfer = IncomingFileTransfer.InFolder(folder.Path, "f.txt", 4);
        Assert.Throws<InvalidDataException>(() => transfer.Append(Chunk(1, "ab")));
        transfer.Append(Chunk(0, "ab"));
        Assert.Throws<InvalidDataException>(() => transfer.Append(Chunk(1, "abc")));
        Assert.Throws<InvalidDataException>(() => transfer.Complete());
        transfer.Dispose();
        Assert.Empty(Directory.GetFileSystemEntries(folder.Path));
    }

    [Theory]
    [InlineData("a/b.txt")]
    [InlineData("NUL.txt")]
    public void TransferFileNamesThatArePathsOrDevicesAreRefused(string name)
    {
        using var folder = new LibTempFolder();
        Assert.Throws<InvalidDataException>(() => IncomingFileTransfer.InFolder(folder.Path, name, 1));
    }

    [Fact]
    public void IdleTimeoutCountsFromTheLastChunkAndDiscardsTheStagedFile()
    {
        using var folder = new LibTempFolder();
        var clock = new LibManualClock();
        using var transfer = IncomingFileTransfer.InFolder(folder.Path, "f.txt", 4);
        Exception? timedOut = null;
        transfer.StartIdleTimeout(ex => timedOut = ex, clock, TimeSpan.FromMinutes(2));

        clock.Advance(TimeSpan.FromMinutes(1.5));
        transfer.Append(Chunk(0, "ab"));
        clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Null(timedOut);
        clock.Advance(TimeSpan.FromMinutes(1.5));
        Assert.IsType<TimeoutException>(timedOut);
        Assert.Empty(Directory.GetFileSystemEntries(folder.Path));
        Assert.False(transfer.Append(Chunk(1, "cd", last: true)));
    }

    private sealed class Binder : IInvocationBinder
    {
        public IReadOnlyList<Type> GetParameterTypes(string methodName) =>
            methodName == "Other" ? [typeof(int)] : [typeof(string), typeof(string), typeof(string)];
        public Type GetReturnType(string invocationId) => typeof(object);
        public Type GetStreamItemType(string streamId) => typeof(object);
        public string? GetTarget(ReadOnlySpan<byte> utf8Bytes) => null;
    }

    private static HubMessage? Parse(IHubProtocol protocol, string json)
    {
        var input = new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(json + "\u001e"));
        Assert.True(protocol.TryParseMessage(ref input, new Binder(), out var message));
        Assert.True(input.IsEmpty);
        return message;
    }

    [Fact]
    public void TwoArgumentDownloadRequestIsPaddedToThree()
    {
        var protocol = new FileDownloadHubProtocol(new JsonHubProtocol());
        var message = Assert.IsType<InvocationMessage>(Parse(protocol,
            """{"type":1,"target":"OnRequestDownloadFile","arguments":["client","C:\\f.txt"]}"""));
        Assert.Equal(new object?[] { "client", "C:\\f.txt", null }, message.Arguments);

        var full = Assert.IsType<InvocationMessage>(Parse(protocol,
            """{"type":1,"target":"RequestDownloadFile","arguments":["c","p","id"]}"""));
        Assert.Equal(new object?[] { "c", "p", "id" }, full.Arguments);
        Assert.IsType<InvocationBindingFailureMessage>(Parse(protocol,
            """{"type":1,"target":"Other","arguments":["x","y"]}"""));
        Assert.IsType<InvocationBindingFailureMessage>(Parse(protocol,
            """{"type":1,"target":"OnRequestDownloadFile","arguments":["only"]}"""));
    }

    private const string Plist = """
        <?xml version="1.0" encoding="UTF-8"?>
        <plist version="1.0"><dict>
        <key>CFBundleIdentifier</key><string>com.screenviewer.agent</string>
        <key>CFBundleExecutable</key><string>ScreenViewer.Agent.Mac</string>
        <key>CFBundleShortVersionString</key><string>4.2.0</string>
        </dict></plist>
        """;

    private static string MacZip(LibTempFolder folder, params (string Path, string Content, int Mode)[] extra)
    {
        var path = folder[$"update-{Guid.NewGuid():N}.zip"];
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        (string, string, int)[] entries =
        [
            ("Agent.app/Contents/Info.plist", Plist, 0x81A4),
            ("Agent.app/Contents/MacOS/ScreenViewer.Agent.Mac", "#!/bin/sh", 0x81ED),
            .. extra
        ];
        foreach (var (name, content, mode) in entries)
        {
            var entry = zip.CreateEntry(name);
            entry.ExternalAttributes = mode << 16;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(content);
        }
        return path;
    }

    [Fact]
    public async Task MacUpdateArchiveIsInspectedAndExtracted()
    {
        using var folder = new LibTempFolder();
        var zip = MacZip(folder, ("Agent.app/Contents/Current", "MacOS", 0xA1FF));
        Assert.Equal(new MacUpdateArchive.Layout("Agent.app", "4.2.0"), MacUpdateArchive.Inspect(zip));

        var bundle = await MacUpdateArchive.ExtractAsync(zip, folder["out"], CancellationToken.None);
        Assert.Equal(Path.Combine(folder["out"], "Agent.app"), bundle);
        var executable = Path.Combine(bundle, "Contents", "MacOS", "ScreenViewer.Agent.Mac");
        Assert.Equal("#!/bin/sh", File.ReadAllText(executable));
        Assert.Equal("MacOS", new FileInfo(Path.Combine(bundle, "Contents", "Current")).LinkTarget);
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(executable).HasFlag(UnixFileMode.UserExecute));
        await Assert.ThrowsAsync<IOException>(() => MacUpdateArchive.ExtractAsync(zip, folder["out"], CancellationToken.None));
    }

    [Theory]
    [InlineData("Agent.app/../evil", "x", 0x81A4)]
    [InlineData("Other/readme", "x", 0x81A4)]
    [InlineData("Agent.app/Contents/Escape", "../../..", 0xA1FF)]
    [InlineData("Agent.app/Contents/Loop", "Loop", 0xA1FF)]
    [InlineData("Agent.app/Contents/Resources/embedded-config.json", "{}", 0x81A4)]
    public async Task UnsafeMacUpdateArchiveIsRefusedBeforeExtraction(string path, string content, int mode)
    {
        using var folder = new LibTempFolder();
        var zip = MacZip(folder, (path, content, mode));
        Assert.Throws<InvalidDataException>(() => MacUpdateArchive.Inspect(zip));
        await Assert.ThrowsAsync<InvalidDataException>(() => MacUpdateArchive.ExtractAsync(zip, folder["out"], CancellationToken.None));
        Assert.False(Directory.Exists(folder["out"]));
    }

    [Fact]
    public void ReconnectProofVerifiesOnlyWithTheSameSecretAndIds()
    {
        var secret = AiShellReconnectProof.NewSecret();
        var proof = AiShellReconnectProof.Create(secret, "client", "shell", "challenge", "conn");
        Assert.True(AiShellReconnectProof.Verify(secret, "client", "shell", "challenge", "conn", proof));
        Assert.False(AiShellReconnectProof.Verify(AiShellReconnectProof.NewSecret(), "client", "shell", "challenge", "conn", proof));
        Assert.False(AiShellReconnectProof.Verify(secret, "client", "shel", "lchallenge", "conn", proof));
        Assert.False(AiShellReconnectProof.Verify(secret, "client", "shell", "challenge", "conn", new string('z', 64)));
        Assert.False(AiShellReconnectProof.Verify(secret, "client", "shell", "challenge", "conn", null));
    }

    [Theory]
    [InlineData("https://broker.test/sv/", "https://BROKER.test/sv{0}", true)]
    [InlineData("https://broker.test", "https://broker.test:443{0}", true)]
    [InlineData("http://broker.test", "http://broker.test{0}", false)]
    [InlineData("https://broker.test", "https://cdn.broker.test{0}", false)]
    [InlineData("https://broker.test", "https://broker.test:8443{0}", false)]
    [InlineData("https://broker.test", "https://broker.test{0}?x=1", false)]
    [InlineData("https://broker.test", "https://user@broker.test{0}", false)]
    [InlineData("https://broker.test", "https://broker.test/sv{0}", false)]
    public void InstallerDownloadMustBeTheBrokersOwnEndpoint(string broker, string url, bool allowed)
    {
        var id = Guid.NewGuid();
        url = string.Format(url, $"/api/v1/applications/{id}/download");
        Assert.Equal(allowed, BrokerInstallerDownloadPolicy.TryValidate(broker, url, id, out var download, out var error));
        Assert.False(BrokerInstallerDownloadPolicy.TryValidate(broker, url, Guid.NewGuid(), out _, out _));
        Assert.Equal(allowed, download is not null);
        Assert.Equal(allowed, error is null);
    }
}
