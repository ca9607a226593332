/*
 * Carries out a remote viewer's file-system requests on the local machine: listing folders,
 * reading folder properties, creating folders, zipping selections, and extracting ZIP, TAR, TAR.GZ
 * and GZIP files. Execute bounds the path list and dispatches on the operation. Each branch
 * resolves paths through Resolve, which maps ::-prefixed shortcuts to known folders and expands
 * environment variables. Compress and Extract build their output under a random hidden name in the
 * destination and move it to the requested name only at the end, deleting the leftover in finally.
 * Copy enforces byte limits while streaming.
 */
using System.IO.Compression;
using System.Formats.Tar;
using ScreenViewer.Shared.Models;
using ScreenViewer.Shared.Utils;

namespace ScreenViewer.Agent.Core.Services;

public static class RemoteFileSystemOperations
{
    /// <summary>
    /// ".gz" also covers "x.tar.gz", because Path.GetExtension returns only the last extension.
    /// </summary>
    public static readonly string[] ArchiveExtensions = [".zip", ".tar", ".gz", ".tgz"];
    /// <summary>
    /// 100 GiB cap on extracted bytes, applied both to the gzip pre-decompression and to the
    /// running total over all entries.
    /// </summary>
    private const long MaxExtractedBytes = 100L * 1024 * 1024 * 1024;

    public static FileSystemOperationResult Execute(FileSystemOperationRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // At most 20,000 paths, each at most 32,768 characters; this is checked before any
        // dispatch.
        if (request.Paths.Count > 20_000 ||
            request.Paths.Any(p => p.Length > 32 * 1024))
            throw new InvalidDataException("Too many or invalid source paths.");
        return request.Operation switch
        {
            FileSystemOperation.List => new() { Success = true, Listing = ListDirectories(request.DestinationPath) },
            FileSystemOperation.Properties => ((Func<FileSystemOperationResult>)(() =>
            {
                // Properties needs exactly one path; Single throws on zero or several.
                var manifest = FolderTransferPaths.Read(Resolve(request.Paths.Single()), ct);
                return new FileSystemOperationResult
                {
                    Success = true, Folder = manifest, OutputPath = manifest.RootPath, OutputSize = manifest.TotalBytes
                };
            }))(),
            FileSystemOperation.CreateFolder => CreateFolder(request, ct),
            FileSystemOperation.Compress => Compress(request, ct),
            FileSystemOperation.Extract => Extract(request, ct),
            _ => throw new InvalidDataException("Unsupported file operation.")
        };
    }

    /// <summary>
    /// Examples: "::downloads" becomes the profile's Downloads folder; null or blank becomes the
    /// profile; "%TEMP%\x" is expanded. The shortcuts match case-sensitively after trimming spaces
    /// and quotes. GetFullPath resolves relative input against the current directory.
    /// </summary>
    public static string Resolve(string path)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var value = path?.Trim().Trim('"');
        var resolved = value switch
        {
            "::downloads" => Path.Combine(profile, "Downloads"),
            "::documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "::desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "::temp" => Path.GetTempPath(),
            null or "" => profile,
            _ => Environment.ExpandEnvironmentVariables(value)
        };
        return Path.GetFullPath(resolved);
    }

    private static DirectoryListing ListDirectories(string path)
    {
        var result = new DirectoryListing { SupportsFileSystemOperations = true };
        // Both "Drives" and "::drives" list only drives that report ready.
        if (path == "Drives" || path == "::drives")
        {
            result.Path = "Drives";
            result.Entries = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d =>
                new FileEntry { Name = d.Name, FullPath = d.RootDirectory.FullName, IsDirectory = true }).ToList();
        }
        else
        {
            result.Path = Resolve(path);
            // Takes the first 10,000 subfolders in enumeration order and only then sorts them, so
            // a large folder shows a sorted subset; files are never listed.
            result.Entries = Directory.EnumerateDirectories(result.Path).Take(10_000).Select(d =>
                new FileEntry { Name = Path.GetFileName(d), FullPath = d, IsDirectory = true }).OrderBy(d => d.Name).ToList();
        }
        return result;
    }

    private static FileSystemOperationResult CreateFolder(FileSystemOperationRequest request, CancellationToken ct)
    {
        IncomingFileTransfer.ValidateFileName(request.Name);
        // Each path goes through Within once before anything is created, so any exception Within
        // raises fails the request without leaving a new folder.
        foreach (var source in request.Paths) _ = FolderTransferPaths.Within(Path.GetTempPath(), source);
        var created = FolderTransferPaths.CreateNewFolder(Resolve(request.DestinationPath), request.Name);
        foreach (var source in request.Paths)
        {
            ct.ThrowIfCancellationRequested();
            // Each requested path becomes a subfolder inside the newly created folder.
            Directory.CreateDirectory(FolderTransferPaths.Within(created, source));
        }
        return new() { Success = true, OutputPath = created };
    }

    private static FileSystemOperationResult Compress(FileSystemOperationRequest request, CancellationToken ct)
    {
        if (request.Paths.Count == 0) throw new InvalidDataException("Select at least one source.");
        IncomingFileTransfer.ValidateFileName(request.Name);
        if (!request.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The archive name must end in .zip.");
        var destination = Resolve(request.DestinationPath);
        // Ancestors are checked before the destination is created.
        FolderTransferPaths.RejectLinkedAncestors(destination);
        Directory.CreateDirectory(destination);
        var output = Path.Combine(destination, request.Name);
        var sources = request.Paths.Select(Resolve).ToList();
        foreach (var source in sources)
        {
            FolderTransferPaths.RejectLink(source);
            // A destination inside a selected folder would put the archive into its own input.
            if (Directory.Exists(source) && IsInside(destination, source))
                throw new IOException("Choose an archive destination outside the selected source folders.");
            // The destination is already a full path, so the output compares directly with
            // resolved sources.
            if (string.Equals(output, source, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The archive cannot replace a source file.");
        }
        // The temporary sits in the destination, so the final File.Move is a rename on one volume.
        // File.Move throws if the output exists, so an existing file is never replaced, and
        // finally removes the temporary.
        var temporary = Path.Combine(destination, ".sv-archive-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Folder keys carry a trailing "/", so a folder and a file with the same name do not
        // collide, but two selections with the same name do.
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            {
                void AddDirectory(string name)
                {
                    if (!entries.Add(name + "/")) throw new IOException("Selected folders have duplicate archive names.");
                    zip.CreateEntry(name.Replace('\\', '/') + "/");
                }
                void AddFile(string path, string name)
                {
                    if (!entries.Add(name)) throw new IOException("Selected files have duplicate archive names.");
                    using var input = File.OpenRead(path);
                    using var target = zip.CreateEntry(name.Replace('\\', '/'), CompressionLevel.Fastest).Open();
                    Copy(input, target, long.MaxValue, ct);
                }
                // A folder adds its root entry, its subfolders and its files, all prefixed by its
                // name; a file goes in at the root. Example: selecting C:\a\Photos holding x.jpg
                // gives "Photos/" and "Photos/x.jpg".
                foreach (var source in sources)
                {
                    ct.ThrowIfCancellationRequested();
                    if (Directory.Exists(source))
                    {
                        var manifest = FolderTransferPaths.Read(source, ct);
                        AddDirectory(manifest.Name);
                        foreach (var directory in manifest.Directories) AddDirectory(manifest.Name + "/" + directory);
                        foreach (var item in manifest.Files)
                            AddFile(FolderTransferPaths.Within(source, item.RelativePath), manifest.Name + "/" + item.RelativePath);
                    }
                    else AddFile(source, Path.GetFileName(source));
                }
            }
            // Checked after the archive is disposed and its central directory written, just before
            // the rename.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, output);
            return new() { Success = true, OutputPath = output, OutputSize = new FileInfo(output).Length };
        }
        finally { File.Delete(temporary); }
    }

    private static FileSystemOperationResult Extract(FileSystemOperationRequest request, CancellationToken ct)
    {
        // Extract takes exactly one archive path.
        var archive = Resolve(request.Paths.Single());
        var extension = Path.GetExtension(archive).ToLowerInvariant();
        if (!ArchiveExtensions.Contains(extension))
            throw new InvalidDataException("Only ZIP, TAR and GZIP archives are supported.");
        IncomingFileTransfer.ValidateFileName(request.Name);
        var destination = Resolve(request.DestinationPath);
        FolderTransferPaths.RejectLinkedAncestors(destination);
        Directory.CreateDirectory(destination);
        // The stage folder lives in the destination, so the final Directory.Move is a rename.
        var stage = Path.Combine(destination, ".sv-extract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        string? decompressed = null;
        try
        {
            var input = archive;
            if (archive.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) || archive.EndsWith(".tgz", StringComparison.OrdinalIgnoreCase))
            {
                // For .tar.gz and .tgz, the data is first decompressed, under the size cap, into a
                // temporary .tar and then read as TAR.
                decompressed = Path.Combine(destination, ".sv-archive-" + Guid.NewGuid().ToString("N") + ".tar");
                using var source = File.OpenRead(archive);
                using var gzip = new GZipStream(source, CompressionMode.Decompress);
                using var target = new FileStream(decompressed, FileMode.CreateNew, FileAccess.Write);
                Copy(gzip, target, MaxExtractedBytes, ct);
                input = decompressed;
            }
            long total = 0;
            int count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shared by all formats. Example: "./docs\a.txt" normalises to "docs/a.txt"; a bare
            // "./" directory entry is skipped. The size test subtracts from the budget instead of
            // adding to total, so it cannot overflow. FileMode.CreateNew refuses to overwrite an
            // existing file. The copy limit is the declared size, or the remaining budget if that
            // is smaller, and a declared size must match the copied bytes exactly.
            void ExtractEntry(string key, bool directory, long? size, Func<Stream> open)
            {
                ct.ThrowIfCancellationRequested();
                if (++count > 100_000) throw new InvalidDataException("Archive contains too many entries.");
                key = key.Replace('\\', '/');
                while (key.StartsWith("./", StringComparison.Ordinal)) key = key[2..];
                key = key.TrimEnd('/');
                if (directory && key is "" or ".") return;
                var target = FolderTransferPaths.Within(stage, key);
                if (!seen.Add(key) || size is < 0 || size > MaxExtractedBytes - total)
                    throw new InvalidDataException("Archive contains duplicate entries or exceeds the extraction size limit.");
                if (directory)
                {
                    if (size != 0) throw new InvalidDataException("An archive directory contains file data.");
                    Directory.CreateDirectory(target);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                FolderTransferPaths.RejectLinkedAncestors(Path.GetDirectoryName(target)!);
                using var input = open();
                using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                long copied = Copy(input, output, Math.Min(size ?? MaxExtractedBytes, MaxExtractedBytes - total), ct);
                if (size is not null && copied != size) throw new InvalidDataException("An archive entry is incomplete.");
                total += copied;
            }
            if (extension == ".zip")
            {
                using var zip = ZipFile.OpenRead(input);
                foreach (var entry in zip.Entries)
                {
                    // The high 16 bits hold a Unix mode; masking with 0xF000 leaves its file type,
                    // allowed only as none, directory (0x4000) or regular file (0x8000). Bit 1024
                    // is the Windows reparse-point attribute.
                    int mode = entry.ExternalAttributes >> 16 & 0xF000;
                    if ((entry.ExternalAttributes & 1024) != 0 || mode is not (0 or 0x4000 or 0x8000))
                        throw new InvalidDataException("Archive links and special files are not supported.");
                    // A trailing slash marks a directory; Length is the uncompressed size.
                    ExtractEntry(entry.FullName, entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'), entry.Length, entry.Open);
                }
            }
            else if (extension == ".tar" || decompressed is not null)
            {
                using var source = File.OpenRead(input);
                using var tar = new TarReader(source, leaveOpen: false);
                // With copyData false, each entry's DataStream reads straight from the archive and
                // is valid only until the next GetNextEntry, so ExtractEntry consumes it inside
                // the loop.
                for (TarEntry? entry; (entry = tar.GetNextEntry(copyData: false)) is not null;)
                {
                    if (entry.EntryType is not (TarEntryType.V7RegularFile or TarEntryType.RegularFile or TarEntryType.Directory))
                        throw new InvalidDataException("Archive links and special files are not supported.");
                    // A missing data stream becomes Stream.Null, so an empty file is still
                    // created.
                    ExtractEntry(entry.Name, entry.EntryType == TarEntryType.Directory, entry.Length, () => entry.DataStream ?? Stream.Null);
                }
            }
            else
            {
                using var source = File.OpenRead(archive);
                using var gzip = new GZipStream(source, CompressionMode.Decompress);
                // Plain .gz yields one file named after the archive without ".gz"; its size is
                // unknown, so only the remaining budget bounds it.
                ExtractEntry(Path.GetFileNameWithoutExtension(archive), false, null, () => gzip);
            }
            ct.ThrowIfCancellationRequested();
            // Tries the name, then "Name (1)", "Name (2)" and so on up to 9,999. An IOException is
            // ignored only when the candidate already exists; any other error propagates.
            for (int attempt = 0; attempt < 10_000; attempt++)
            {
                var candidate = Path.Combine(destination, attempt == 0 ? request.Name : $"{request.Name} ({attempt})");
                try
                {
                    Directory.Move(stage, candidate);
                    return new() { Success = true, OutputPath = candidate, OutputSize = total };
                }
                catch (IOException) when (Directory.Exists(candidate) || File.Exists(candidate)) { }
            }
            throw new IOException("No unused extraction folder name is available.");
        }
        finally
        {
            // Recursive delete runs only on a folder inside the destination that carries the stage
            // prefix; after a successful move, the stage no longer exists.
            if (Directory.Exists(stage) && IsInside(stage, destination) && Path.GetFileName(stage).StartsWith(".sv-extract-"))
                Directory.Delete(stage, recursive: true);
            if (decompressed is not null) File.Delete(decompressed);
        }
    }

    /// <summary>
    /// Throws before writing the chunk that would pass the maximum. Example: with maximum 100,
    /// reads of 64 and 64 bytes fail on the second, since 64 &gt; 36. It returns the count copied,
    /// so callers can detect a short entry.
    /// </summary>
    private static long Copy(Stream input, Stream output, long maximum, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        for (int read; (read = input.Read(buffer)) > 0;)
        {
            ct.ThrowIfCancellationRequested();
            if (read > maximum - total) throw new InvalidDataException("The archive exceeds its declared or permitted size.");
            output.Write(buffer, 0, read);
            total += read;
        }
        return total;
    }

    private static bool IsInside(string path, string parent)
    {
        // The appended separator keeps "C:\data2" from counting as inside "C:\data"; a path equal
        // to the parent counts as inside.
        var root = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var value = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return value.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
