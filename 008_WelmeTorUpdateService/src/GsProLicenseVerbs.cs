/*
 * Writes a license key into a file under a root folder with a fixed set of permissions, and
 * reports whether that file and its folder keep other accounts from changing or deleting it. Set
 * checks the key and the folder, writes a uniquely named temp file that is created with its
 * permissions already attached, and then moves it over the license path. Both Set and Status
 * finish through Ok, which runs CheckLocked and replies "OK" followed by a JSON object.
 * CheckLocked stops at the first check that fails and returns its reason. Failures come back as
 * single-line "ERROR" replies rather than as exceptions.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using GspTools.Core.Configuration;

namespace WelmeTor.UpdateService;

/// <summary>
/// Writes and checks gsp.lic on behalf of the app.
///
/// The file needs to be one the application can still read and the
/// simulator cannot change: Administrators own it, the permissions
/// are fixed and only SYSTEM and Administrators get full control.
/// Users only ever get read access. The check also reports any
/// account that can delete files in the folder.
/// </summary>
internal static class GsProLicenseVerbs
{
    private static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);

    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private static readonly SecurityIdentifier Users =
        new(WellKnownSidType.BuiltinUsersSid, null);

    private static readonly SecurityIdentifier TrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// If an untrusted account is granted any one of these bits, CheckLocked treats the file as not
    /// locked. Read and execute bits are not included, so the Users read rule written by Set still
    /// passes.
    /// </summary>
    private const FileSystemRights ChangeRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
        FileSystemRights.Delete | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership;

    public static string Status() => Status(@"C:\GSProV1");

    internal static string Status(string root) => Ok(root);

    public static string Set(string[] args) => Set(args, @"C:\GSProV1");

    internal static string Set(string[] args, string root)
    {
        // args[0] is the verb, so only "GSPRO_LICENSE_SET <key>" gives a length of 2. A key that
        // NormalizeKey maps to null is rejected before anything touches the disk.
        var key = args.Length == 2 ? GsProLicenseFile.NormalizeKey(args[1]) : null;
        if (key == null) return "ERROR invalid_key not a license key";

        var folder = new DirectoryInfo(root);
        if (!folder.Exists || folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return $"ERROR not_installed {root} is missing or is a link";

        var path = GsProLicenseFile.GetPath(root);
        // The temp file sits in the same folder as the target. The GUID in "N" format is 32 hex
        // digits, so concurrent calls never share a name.
        var temp = Path.Combine(root, $"gsp.lic.{Guid.NewGuid():N}.tmp");
        try
        {
            var security = new FileSecurity();
            security.SetOwner(Administrators);
            // Protect is true and preserve is false, so the folder's inherited rules are dropped
            // and only the three rules below remain. CheckLocked rejects a file without this
            // protection.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, AccessControlType.Allow));

            var bytes = GsProLicenseFile.Contents(key);
            // CreateNew fails rather than reuse an existing file. The permissions are set at
            // creation, so the temp file never carries the folder's inherited rules.
            using (var stream = new FileInfo(temp).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, security))
            {
                stream.Write(bytes);
            }

            // An existing read-only license would make the overwriting move fail, so that
            // attribute is cleared first.
            if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
            File.Move(temp, path, true);
            ServiceLog.Write($"gspro license written ({key.Length} chars) and locked");
            // The reply reports the check on the file as written, not only that the write
            // succeeded.
            return Ok(root);
        }
        catch (Exception ex)
        {
            // Deleting the temp file is best effort. Line breaks are replaced so the reply stays
            // one pipe line.
            try { File.Delete(temp); } catch { }
            ServiceLog.Write("gspro license write failed - " + ex.Message);
            return "ERROR io " + ex.Message.ReplaceLineEndings(" ");
        }
    }

    private static string Ok(string root)
    {
        var (locked, reason) = CheckLocked(root);
        // Example reply: OK {"locked":true,"locked_reason":null}.
        return "OK " + JsonSerializer.Serialize(new { locked, locked_reason = reason }, Json);
    }

    internal static (bool? Locked, string? Reason) CheckLocked(string root)
    {
        try
        {
            var file = new FileInfo(GsProLicenseFile.GetPath(root));
            // null means there is nothing to judge, which is kept apart from false, meaning not
            // locked.
            if (!file.Exists) return (null, "no license file");
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return (false, "gsp.lic is a link");

            var security = file.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
            var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (!IsTrusted(owner)) return (false, "owned by " + Name(owner));
            if (!security.AreAccessRulesProtected) return (false, "inherits its folder's permissions");
            // Explicit and inherited rules are both read. Deny rules are ignored.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow &&
                    !IsTrusted(rule.IdentityReference as SecurityIdentifier) &&
                    (rule.FileSystemRights & ChangeRights) != 0)
                    return (false, Name(rule.IdentityReference) + " can change it");
            }

            // An Allow rule with DeleteSubdirectoriesAndFiles on the folder lets an account remove
            // the file whatever the file's own rules say. InheritOnly rules are skipped because
            // they do not apply to the folder itself.
            var folderSecurity = new DirectoryInfo(root).GetAccessControl(AccessControlSections.Access);
            foreach (FileSystemAccessRule rule in folderSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow &&
                    !IsTrusted(rule.IdentityReference as SecurityIdentifier) &&
                    !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly) &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.DeleteSubdirectoriesAndFiles))
                    return (false, Name(rule.IdentityReference) + " can delete files in " + root);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            // Permissions that cannot be read count as not locked.
            return (false, "could not read permissions: " + ex.Message.ReplaceLineEndings(" "));
        }
    }

    /// <summary>
    /// A null SID counts as untrusted. Users is deliberately absent from the list.
    /// </summary>
    private static bool IsTrusted(SecurityIdentifier? sid) =>
        sid != null && (sid == LocalSystem || sid == Administrators || sid == TrustedInstaller);

    private static string Name(IdentityReference? id)
    {
        if (id == null) return "nobody";
        // If the SID cannot be turned into an account name, the raw SID string is used.
        try { return id.Translate(typeof(NTAccount)).Value; }
        catch { return id.Value; }
    }
}
