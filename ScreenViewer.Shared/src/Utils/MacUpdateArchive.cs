/*
 * Checks and unpacks a zipped macOS Agent .app bundle used for updates. Validate walks every entry
 * once and rejects unsafe names, duplicates, oversize content, unexpected Unix file types, a wrong
 * bundle shape or identity, and symbolic links that resolve outside the bundle. It returns the
 * bundle layout plus the accepted entries with their types. Inspect reports only the layout;
 * ExtractAsync runs the same validation, then writes directories and files, then links, then
 * directory permissions, into a destination that must not yet exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ScreenViewer.Shared.Utils;

public static class MacUpdateArchive
{
    /// <summary>
    /// Caps the compressed package file, checked before the archive is opened.
    /// </summary>
    public const long MaxPackageBytes = 500_000_000;
    /// <summary>
    /// Caps the sum of the entries' declared uncompressed sizes; extraction also enforces each
    /// declared size while copying.
    /// </summary>
    public const long MaxExpandedBytes = 2_000_000_000;
    public const string ExecutableName = "ScreenViewer.Agent.Mac";
    public const string BundleId = "com.screenviewer.agent";
    /// <summary>
    /// Version is null when Info.plist is binary or has no short version string.
    /// </summary>
    public sealed record Layout(string BundleName, string Version);

    public static Layout Inspect(string zipPath)
    {
        if (new FileInfo(zipPath).Length > MaxPackageBytes)
            throw new InvalidDataException("Update package is too large.");
        using var zip = ZipFile.OpenRead(zipPath);
        return Validate(zip).layout;
    }

    private static (Layout layout, List<(ZipArchiveEntry entry,string path,int mode)> entries) Validate(ZipArchive archive)
    {
        // The entry count is limited before any per-entry work is done.
        if (archive.Entries.Count > 50_000) throw new InvalidDataException("Too many update archive entries.");
        var entries = new List<(ZipArchiveEntry entry,string path,int mode)>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var e in archive.Entries)
        {
            // NFC normalisation makes names that differ only in Unicode composition compare as
            // one. Trimming the slash makes a directory entry "X.app/" and a file "X.app" collide
            // as duplicates.
            var path = e.FullName.Normalize(System.Text.NormalizationForm.FormC).TrimEnd('/');
            // Rejects backslashes, colons, control characters, and empty, "." or ".." segments.
            // The empty-segment rule also rejects leading slashes and doubled slashes.
            if (path.Length == 0 || path.Contains('\\') || path.Contains(':') || path.Any(char.IsControl) ||
                path.Split('/').Any(p => p is "" or "." or ".."))
                throw new InvalidDataException("Unsafe update archive path.");
            // The set ignores case, so "A.app/x" and "a.app/X" count as duplicates.
            if (!seenPaths.Add(path)) throw new InvalidDataException("Duplicate update archive path.");
            // checked turns an overflowing sum into an OverflowException instead of letting it
            // wrap below the limit.
            expanded = checked(expanded + e.Length);
            if (expanded > MaxExpandedBytes) throw new InvalidDataException("Update archive is too large.");
            // __MACOSX entries still count toward the size and duplicate checks, but they are
            // never type-checked, validated as bundle content or extracted.
            if (path.StartsWith("__MACOSX/", StringComparison.Ordinal) || path == "__MACOSX") continue;
            // The upper 16 bits of the external attributes hold the Unix mode, and these are its
            // file-type bits. 0x8000 is a regular file, 0x4000 a directory, 0xA000 a symbolic
            // link, and 0 means no type was recorded.
            int mode = (e.ExternalAttributes >> 16) & 0xf000;
            if (mode is not (0 or 0x8000 or 0x4000 or 0xA000))
                throw new InvalidDataException("Unsupported Unix entry type in update archive.");
            // A trailing slash marks a directory even when no Unix type was recorded; otherwise
            // mode 0 is handled as a file.
            if (e.FullName.EndsWith('/')) mode = 0x4000;
            entries.Add((e, path, mode));
        }
        // Exactly one distinct first segment is allowed, and it must end in ".app" with that exact
        // lowercase spelling.
        var roots = entries.Select(e => e.path.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (roots.Length != 1 || !roots[0].EndsWith(".app", StringComparison.Ordinal))
            throw new InvalidDataException("An update must contain exactly one top-level .app bundle.");
        string root = roots[0];
        // Reject files nested inside files or symbolic links. Later extraction
        // would otherwise fail after it had already mutated the destination.
        var typeByPath = entries.ToDictionary(e => e.path, e => e.mode, StringComparer.OrdinalIgnoreCase);
        foreach (var (_, path, _) in entries)
        {
            // Distinct keeps the first spelling it meets, so any entry that writes the bundle name
            // in other casing is rejected here.
            if (path != root && !path.StartsWith(root + "/", StringComparison.Ordinal))
                throw new InvalidDataException("Inconsistent app bundle path casing.");
            // Walks each ancestor in turn. For example, X.app/Contents/MacOS/exe checks
            // X.app/Contents/MacOS, then X.app/Contents, then X.app. Ancestors with no entry of
            // their own are allowed, but a listed one must be a directory, and mode 0 counts as a
            // file here.
            var cursor = path;
            while (true)
            {
                int slash = cursor.LastIndexOf('/');
                if (slash < 0) break;
                cursor = cursor[..slash];
                if (typeByPath.TryGetValue(cursor, out int type) && type != 0x4000)
                    throw new InvalidDataException("An archive file or link cannot contain other entries.");
            }
        }
        // The embedded config path is matched ignoring case.
        if (entries.Any(e => e.path.Equals(root + "/Contents/Resources/embedded-config.json", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Publish a generic Agent bundle, not a provisioned Quick Support bundle.");
        // These lookups use exact case. Paths are already unique, so no lookup can find two, and a
        // miss yields a default tuple whose entry is null.
        var plist = entries.SingleOrDefault(e => e.path == root + "/Contents/Info.plist");
        var executable = entries.SingleOrDefault(e => e.path == root + "/Contents/MacOS/" + ExecutableName);
        // Both entries must be files, typed or untyped. The plist may be at most 1,000,000 bytes
        // so ReadSmallEntry stays small, and the executable must not be empty.
        if (plist.entry == null || executable.entry == null || plist.mode is 0x4000 or 0xA000 ||
            executable.mode is 0x4000 or 0xA000 || plist.entry.Length > 1_000_000 || executable.entry.Length == 0)
            throw new InvalidDataException("The Agent bundle is incomplete.");
        // version stays null for a binary plist, which also skips the identifier and executable
        // check.
        string? version = null;
        string text = ReadSmallEntry(plist.entry);
        // Agent builds use an XML plist; manually published bundles may use
        // binary plist.
        if (!text.StartsWith("bplist", StringComparison.Ordinal))
        {
            // DTDs are ignored and no resolver is set, so loading the plist fetches nothing from
            // outside the text.
            using var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var doc = XDocument.Load(reader);
            string? Value(string key)
            {
                // Finds the first key element with exactly this text anywhere in the document, and
                // returns the text of the element right after it, or null.
                var name = doc.Descendants("key").FirstOrDefault(k => k.Value == key);
                return name?.ElementsAfterSelf().FirstOrDefault()?.Value;
            }
            if (Value("CFBundleIdentifier") != BundleId || Value("CFBundleExecutable") != ExecutableName)
                throw new InvalidDataException("Not a ScreenViewer macOS Agent bundle.");
            version = Value("CFBundleShortVersionString");
        }

        // Parse and pre-resolve every link before installation.
        var links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var link in entries.Where(e => e.mode == 0xA000))
        {
            // The declared target length is capped before the entry is read.
            if (link.entry.Length > 4096) throw new InvalidDataException("Oversized symbolic link.");
            string target = ReadSmallEntry(link.entry).Normalize(System.Text.NormalizationForm.FormC);
            // Targets must be relative and free of backslashes, colons and control characters;
            // ".." is left for ValidateLink to judge.
            if (String.IsNullOrEmpty(target) || target.StartsWith('/') || target.Contains('\\') ||
                target.Contains(':') || target.Any(char.IsControl))
                throw new InvalidDataException("Unsafe update symbolic link.");
            links.Add(link.path, target);
        }
        // Each link is resolved against every other link, so chains through several links are
        // followed to the end.
        foreach (var link in links)
            ValidateLink(link.Key, links);
        return (new Layout(root, version), entries);
    }

    private static string ReadSmallEntry(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // Allocates the declared length, so a length beyond int range throws OverflowException.
        // ReadExactly throws if the stream ends early, and the text is decoded as UTF-8 unless a
        // byte-order mark says otherwise.
        byte[] bytes = new byte[checked((int)entry.Length)];
        stream.ReadExactly(bytes);
        // Guard against a mismatched declared length.
        if (stream.ReadByte() != -1) throw new InvalidDataException("Archive entry exceeds its declared size.");
        using var reader = new StreamReader(new MemoryStream(bytes));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Resolves path segment by segment, the way a filesystem would. accepted holds the resolved
    /// prefix and pending holds what is left. When the prefix names a link, that segment is dropped
    /// and the target's segments are queued ahead of the rest, so the target resolves relative to
    /// the link's folder. For example, X.app/Contents/L pointing to ../Frameworks/A resolves to
    /// X.app/Frameworks/A, while a target of ../../y reaches ".." with only X.app accepted and
    /// throws.
    /// </summary>
    private static void ValidateLink(string path, Dictionary<string,string> links)
    {
        var accepted = new List<string>();
        var pending = new Queue<string>(path.Split('/'));
        int hops = 0;
        while (pending.TryDequeue(out var part))
        {
            // Empty and "." segments, as from "a//b" or "./b", resolve to nothing.
            if (part is "" or ".") continue;
            if (part == "..")
            {
                // Inside an app bundle, even top-level links cannot escape it.
                if (accepted.Count <= 1) throw new InvalidDataException("Symbolic link escapes the app bundle.");
                accepted.RemoveAt(accepted.Count - 1); continue;
            }
            accepted.Add(part);
            if (!links.TryGetValue(String.Join('/', accepted), out var target)) continue;
            // More than 64 substitutions means a cycle, such as A to B to A, or a chain too long
            // to accept.
            if (++hops > 64) throw new InvalidDataException("Cyclic or excessive update symbolic links.");
            accepted.RemoveAt(accepted.Count - 1);
            pending = new Queue<string>(target.Split('/').Concat(pending));
        }
    }

    public static async Task<string> ExtractAsync(string zipPath, string destination, CancellationToken ct)
    {
        // A fresh destination means nothing existing is overwritten or merged into.
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Extraction destination must be new.");
        using var archive = ZipFile.OpenRead(zipPath);
        // Validate the entire archive before touching the destination.
        // Symbolic links are also installed after every regular file exists,
        // so a cross-entry link or overwrite cannot escape or mutate siblings.
        var validated = Validate(archive);
        Directory.CreateDirectory(destination);
        // Directories and files are written first, in archive order; missing parents are created
        // on demand, so the entry order does not matter.
        foreach (var item in validated.entries.Where(e => e.mode != 0xA000))
        {
            var entry = item.entry; var rel = item.path; ct.ThrowIfCancellationRequested();
            var full = Path.Combine(destination, rel.Replace('/', Path.DirectorySeparatorChar));
            if (item.mode == 0x4000) Directory.CreateDirectory(full);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                await using var input = entry.Open();
                // CreateNew throws if the file already exists, so an earlier file cannot be
                // replaced.
                await using (var output = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long copied = 0; int n;
                    // Decompression can exceed the declared entry length.
                    while ((n = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        // Actual decompressed bytes are counted against the declared length, so
                        // both overlong and truncated entries fail.
                        copied += n; if (copied > entry.Length) throw new InvalidDataException("Archive entry exceeds its declared size.");
                        await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    }
                    if (copied != entry.Length) throw new InvalidDataException("Truncated archive entry.");
                }
                if (!OperatingSystem.IsWindows())
                {
                    // Keeps only the three execute bits of the archived mode and adds 0644. An
                    // archived 0755 (0x1ED) gives 0x1ED & 0x49 = 0x49, so the file gets 0644 |
                    // 0111 = 0755; an archived 0600 gives 0644.
                    int mode = (entry.ExternalAttributes >> 16) & 0x49;
                    File.SetUnixFileMode(full, (UnixFileMode)(0x1A4 | mode));
                }
            }
        }
        foreach (var item in validated.entries.Where(e => e.mode == 0xA000))
        {
            var entry = item.entry; var rel = item.path; ct.ThrowIfCancellationRequested();
            var full = Path.Combine(destination, rel.Replace('/', Path.DirectorySeparatorChar));
            // A link may be the only entry in its folder, so its parent directory is created here
            // as well.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.CreateSymbolicLink(full, ReadSmallEntry(entry));
        }
        // Finalise containers only after write phases, including nested symlink
        // targets. The outer symlink does not open/chmod its target object.
        if (!OperatingSystem.IsWindows())
            foreach (var dir in Directory.EnumerateDirectories(destination, "*",
                new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        // Returns the bundle folder inside the destination, for example destination/X.app.
        return Path.Combine(destination, validated.layout.BundleName);
    }
}
