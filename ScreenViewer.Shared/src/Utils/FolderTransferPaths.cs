/*
 * Builds, checks and prepares folder transfer listings. Read walks a local tree with an explicit
 * stack, refusing reparse points and recording forward-slash relative paths, file sizes and a
 * total within the caps. Validate applies the same caps to a received manifest, plus name,
 * containment, duplicate, file-as-parent and size checks, using Within to resolve each path under
 * a root. CreateNewFolder claims a unique destination folder by renaming a staging directory. The
 * link checks serve both the reading and the writing side.
 */
using ScreenViewer.Shared.Models;

namespace ScreenViewer.Shared.Utils;

public static class FolderTransferPaths
{
    /// <summary>
    /// Caps shared by Read and Validate: the entry count across directories and files, and the
    /// summed length of all relative paths.
    /// </summary>
    public const int MaxEntries = 20_000;
    public const int MaxPathCharacters = 2_000_000;

    public static FolderTransferManifest Read(string root, CancellationToken ct = default)
    {
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        // The root is checked here and each entry inside the loop before it is pushed, so
        // enumeration does not descend through a link.
        RejectLink(root);
        var manifest = new FolderTransferManifest
        {
            RootPath = root,
            Name = new DirectoryInfo(root).Name
        };
        // Rejects a root whose last segment is not a valid single name, such as a drive root whose
        // name contains a colon and separator.
        IncomingFileTransfer.ValidateFileName(manifest.Name);
        var pending = new Stack<string>();
        pending.Push(root);
        var pathCharacters = 0;
        while (pending.TryPop(out var folder))
        {
            foreach (var path in Directory.EnumerateFileSystemEntries(folder))
            {
                ct.ThrowIfCancellationRequested();
                RejectLink(path);
                // Backslashes become slashes, so manifests use one separator whatever platform
                // produced them.
                var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                pathCharacters += relative.Length;
                // The cap is tested before the entry is added, so a listing holds at most
                // MaxEntries entries; with 20,000 already listed, the next entry throws.
                if (manifest.Directories.Count + manifest.Files.Count >= MaxEntries ||
                    pathCharacters > MaxPathCharacters)
                {
                    throw new IOException(
                        "This folder is too large to list in one transfer. Select smaller subfolders.");
                }
                if (Directory.Exists(path))
                {
                    manifest.Directories.Add(relative);
                    pending.Push(path);
                }
                else
                {
                    var size = new FileInfo(path).Length;
                    // checked turns a total beyond long.MaxValue into an OverflowException instead
                    // of a wrapped negative value.
                    manifest.TotalBytes = checked(manifest.TotalBytes + size);
                    manifest.Files.Add(new FolderTransferFile
                    {
                        RelativePath = relative,
                        Size = size
                    });
                }
            }
        }
        return manifest;
    }

    public static string Within(string root, string relative)
    {
        // Rooted, drive-qualified and NUL-containing inputs are refused before splitting.
        if (string.IsNullOrWhiteSpace(relative) || relative.StartsWith('/') ||
            relative.StartsWith('\\') || relative.Contains(':') || relative.Contains('\0'))
        {
            throw new InvalidDataException("A relative path is required.");
        }
        var parts = relative.Replace('\\', '/').Split('/');
        // Per-segment validation rejects empty segments from doubled or trailing slashes and the
        // segments "." and "..", so the combined path cannot climb out.
        foreach (var part in parts) IncomingFileTransfer.ValidateFileName(part);
        // The trailing separator makes the prefix test exact, so a sibling such as root-other is
        // not taken as inside root.
        var scope = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine([scope, .. parts]));
        // The prefix check is a second guard after segment validation; case is ignored only on
        // Windows.
        if (!path.StartsWith(scope, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidDataException("The path escapes the destination folder.");
        }
        return path;
    }

    public static void Validate(FolderTransferManifest manifest)
    {
        IncomingFileTransfer.ValidateFileName(manifest.Name);
        // Unlike Read, exactly MaxEntries is allowed here; lengths are summed as long so large
        // listings cannot overflow int.
        if (manifest.Directories.Count + manifest.Files.Count > MaxEntries ||
            manifest.Directories.Sum(d => (long)d.Length) +
            manifest.Files.Sum(f => (long)f.RelativePath.Length) > MaxPathCharacters)
            throw new InvalidDataException("The folder listing exceeds the transfer limit.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var relative in manifest.Directories.Concat(
            manifest.Files.Select(f => f.RelativePath)))
        {
            // The temp folder serves only as a root for checking path shape; the resolved path is
            // discarded.
            Within(Path.GetTempPath(), relative);
            // Duplicates are found after separator normalization and without regard to case, so
            // a/B and A\b collide.
            if (!paths.Add(relative.Replace('\\', '/')))
                throw new InvalidDataException("The folder contains duplicate paths.");
        }
        var files = manifest.Files.Select(f => f.RelativePath.Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each path's parent prefixes are tested against the file set; for a/b/c the prefixes a/b
        // and a are checked, and a file listed as a/b throws.
        foreach (var path in paths)
        {
            var index = path.LastIndexOf('/');
            while (index >= 0)
            {
                if (files.Contains(path[..index]))
                    throw new InvalidDataException("A file cannot also be a parent directory.");
                index = path.LastIndexOf('/', index - 1);
            }
        }
        // The declared total must equal the exact sum of sizes, and a sum beyond long range throws
        // OverflowException.
        if (manifest.Files.Any(f => f.Size < 0) ||
            manifest.TotalBytes != manifest.Files.Aggregate(0L, (sum, f) => checked(sum + f.Size)))
            throw new InvalidDataException("The folder listing has invalid file sizes.");
    }

    public static string CreateNewFolder(string parent, string name)
    {
        IncomingFileTransfer.ValidateFileName(name);
        parent = Path.GetFullPath(parent);
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException(parent);
        RejectLinkedAncestors(parent);
        // Creating under a random staging name and then moving it claims the final name in one
        // rename, so an existing folder is not reused or merged into.
        var staging = Path.Combine(parent,
            $".sv-folder-{Guid.NewGuid():N}");
        // After a successful move the staging path no longer exists, so the finally block removes
        // the empty staging folder only when the move never succeeded.
        Directory.CreateDirectory(staging);
        try
        {
            for (var attempt = 0; attempt < 10000; attempt++)
            {
                // Attempt 0 uses the name as given; later attempts try "name (1)", "name (2)" and
                // so on up to 9999.
                var folderName = attempt == 0 ? name : $"{name} ({attempt})";
                var destination = Path.Combine(parent, folderName);
                // Only a move that fails while something occupies the destination leads to the
                // next suffix; any other IOException propagates.
                try { Directory.Move(staging, destination); return destination; }
                catch (IOException) when (Directory.Exists(destination) || File.Exists(destination))
                {
                }
            }
            throw new IOException("No unused destination folder name is available.");
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging); }
    }

    /// <summary>
    /// Rejects a selected path or any existing ancestor that is itself a link.
    /// Relative descendants are then copied without following further links.
    /// </summary>
    public static void RejectLinkedAncestors(string path)
    {
        // Walks from the path itself up to the volume root, skipping levels that do not exist yet.
        for (var directory = new DirectoryInfo(Path.GetFullPath(path));
            directory is not null; directory = directory.Parent)
        {
            if (directory.Exists) RejectLink(directory.FullName);
        }
    }

    public static void RejectLink(string path)
    {
        // The reparse point flag covers both symbolic links and junctions; a missing path throws
        // from File.GetAttributes.
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(
                "Symbolic links and junctions are not copied: " + path);
        }
    }
}
