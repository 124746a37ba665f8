using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace GspTools.Host;

public static class GsProUpdatePackage
{
    public const string ConnectSigner = "Above The Pin LLC";

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out ByHandleFileInformation lpFileInformation);

    public static IReadOnlyList<string> EscapingEntries(IEnumerable<string> entryNames, string destination)
    {
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootPrefix = root + Path.DirectorySeparatorChar;
        var escaping = new List<string>();

        foreach (var name in entryNames)
        {
            string full;
            try { full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar))); }
            catch { escaping.Add(name); continue; }

            // a relative name that walks out of the root, or an absolute/drive-rooted one
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                || Path.IsPathRooted(name) || name.Contains(':'))
                escaping.Add(name);
        }
        return escaping;
    }

    public static int CheckArchive(string zipPath, string destination)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count == 0) throw new InvalidDataException("the archive is empty");
        var escaping = EscapingEntries(archive.Entries.Select(e => e.FullName), destination);
        if (escaping.Count > 0) throw new InvalidDataException("entries escape the target: " + string.Join(", ", escaping.Take(5)));
        return archive.Entries.Count;
    }
    public static string? ExtractOne(string zipPath, string entryFileName, string toPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var picked = PickEntry(archive.Entries.Select(e => e.FullName), entryFileName);
        var match = picked is null ? null : archive.Entries.First(e => e.FullName == picked);
        if (match is null) return null;
        match.ExtractToFile(toPath, overwrite: true);
        return toPath;
    }

    public static string? PickEntry(IEnumerable<string> entryFullNames, string entryFileName)
        => entryFullNames.Where(n => string.Equals(Path.GetFileName(n.Replace('\\', '/')), entryFileName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n.Replace('\\', '/').Count(c => c == '/'))
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    public static int ExtractChecked(string zipPath, string destination, Action<string>? log = null)
    {
        var target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);

        using var archive = ZipFile.OpenRead(zipPath);

        // 1. Check every name before writing so a hostile entry writes nothing.
        var escaping = EscapingEntries(archive.Entries.Select(e => e.FullName), target);
        if (escaping.Count > 0)
            throw new InvalidDataException("entries escape the target: " + string.Join(", ", escaping.Take(5)));

        Directory.CreateDirectory(target);

        int count = 0;
        foreach (var entry in archive.Entries)
        {
            var outPath = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));

            // 2. An earlier entry — or content already on disk — may have made a
            //    component of this path a link.
            RefuseReparseOnPath(target, outPath);

            bool isDir = entry.Name.Length == 0;   // a directory record
            if (isDir) { Directory.CreateDirectory(outPath); continue; }

            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);

            // Inspect the final ENTRY, not its path. A reparse point or a hard-linked
            // file already sitting at the target is the content being replaced, so
            // look at it as the thing it is — a path check says nothing about it.
            if (File.Exists(outPath))
            {
                var existing = File.GetAttributes(outPath);
                if (existing.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("target is a reparse point: " + outPath);
                if (IsHardLinked(outPath))
                    throw new IOException("target is hard-linked: " + outPath);

                // Replacing an entry that shipped read-only would otherwise fail.
                if (existing.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(outPath, existing & ~FileAttributes.ReadOnly);
            }

            // 3. One entry opened, read, written and closed at a time — never two streams.
            entry.ExtractToFile(outPath, overwrite: true);
            count++;
        }

        log?.Invoke($"extracted {count} files into {target}");
        return count;
    }

    private static void RefuseReparseOnPath(string root, string target)
    {
        var dir = Path.GetRelativePath(root, Path.GetDirectoryName(target) ?? root);
        if (dir == ".") return;
        var current = root;
        foreach (var part in dir.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("reparse point on an entry's path: " + current);
        }
    }

    public static bool IsHardLinked(string path)
    {
        // A second name onto a file outside the target would let an extraction reach
        // it. The link count is only read on Windows.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.None);
            // Inside the try, the false path is the same answer as an exception: it is
            // what an unreadable count means, and both must read as not-linked.
            return GetFileInformationByHandle(handle, out var info) && info.nNumberOfLinks > 1;
        }
        catch { return false; }
    }

    // GetFileInformationByHandle is the one that reports the link count.
    private struct ByHandleFileInformation
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint dwVolumeSerialNumber;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint nNumberOfLinks;
        public uint nFileIndexHigh;
        public uint nFileIndexLow;
    }

    public static bool IsConnectSigned(string path, out string? reason)
    {
        if (!OperatingSystem.IsWindows()) { reason = "not Windows"; return false; }
        if (!File.Exists(path)) { reason = "missing: " + path; return false; }

        // The chain of trust first. Validity is one question; who signed is another.
        if (!GsProAuthenticode.IsSignatureValid(path, out var hr))
        {
            reason = $"Authenticode signature not valid (WinVerifyTrust 0x{hr:X8})";
            return false;
        }

        string subject;
        try
        {
            // X.509 handles the PE Authenticode stream and yields the signer's subject.
            using var cert = X509Certificate.CreateFromSignedFile(path);
            subject = cert.Subject;
        }
        catch (Exception ex)
        {
            reason = "no signer: " + ex.Message; return false;
        }

        // CN differs per shipment; O does not. A substring of the whole name would
        // pass "Fake Above The Pin LLC" or any certificate that merely mentions it.
        if (!IsConnectSubject(subject)) { reason = $"signed by {subject}, not {ConnectSigner}"; return false; }

        reason = null;
        return true;
    }

    /// <summary>True only when the subject's own Organization field is exactly the
    /// Connect publisher, compared case-sensitively.</summary>
    public static bool IsConnectSubject(string? subject)
    {
        if (subject is null) return false;

        // Not a bare "O=", which is also the tail of longer attribute names. The
        // Organization attribute begins its own element, so it is preceded by the
        // separator or by the start of the name.
        return System.Text.RegularExpressions.Regex.IsMatch(
            subject, "(^|, )O=\"?" + System.Text.RegularExpressions.Regex.Escape(ConnectSigner) + "\"?(,|$)");
    }
}
