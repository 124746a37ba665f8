/*
 * Keeps the app's secrets in the Windows Credential Manager as generic, machine-persisted entries
 * through advapi32 calls. SaveToVault, LoadFromVault and DeleteFromVault wrap CredWriteW,
 * CredReadW with CredFree, and CredDeleteW. The token methods pass fixed target names straight
 * through, while cloud and e-mail provider secrets go through SaveFields and LoadFields as one
 * JSON dictionary per provider. Older layouts are only read, by LoadAzureConnectionString and
 * LoadCredentials, or folded into the per-provider entries by MigratePerFieldToPerProvider. Values
 * are written as UTF-16 and read back by halving the blob's byte size into a character count.
 */
using System.Runtime.InteropServices;

namespace WelmeTor.Services;

/// <summary>
/// Per-machine credential vault.
///
/// The subscription token and the booking sync token live in the Windows Credential Manager
/// under CRED_PERSIST_LOCAL_MACHINE.
///
/// Target name is stable per token type so every account and process reads/writes the same
/// entry: "WelmeTor_Subscription" and "WelmeTor_BookingSyncVendor".
/// </summary>
public static class CredentialVaultService
{
    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    private const string SubscriptionTarget = "WelmeTor_Subscription";
    private const string BookingSyncTarget = "WelmeTor_BookingSyncVendor";

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref CREDENTIAL_WRITE credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, uint type, uint reservedFlag, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern bool CredFree(IntPtr buffer);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    /// <summary>
    /// Field order must match the native CREDENTIALW layout; string fields are marshalled as
    /// Unicode pointers only for the duration of the CredWriteW call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL_WRITE
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    /// <summary>
    /// Strings are IntPtr here because they point into the buffer CredReadW returns, which stays
    /// owned by Windows and is valid only until CredFree is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CREDENTIAL_READ
    {
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    private static void SaveToVault(string target, string username, string value)
    {
        // Tokens are stored as UTF-16LE, the encoding the reader expects.
        var bytes = System.Text.Encoding.Unicode.GetBytes(value);
        // The blob lives in unmanaged memory for the write and is freed in the finally block
        // whether CredWriteW succeeds or throws.
        var credPtr = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, credPtr, bytes.Length);

            var cred = new CREDENTIAL_WRITE
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = credPtr,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = username,
            };

            // Flags are 0, so a write to an existing target of the same type replaces that entry
            // rather than failing.
            if (!CredWriteW(ref cred, 0))
            {
                // The error code is available because the import sets SetLastError, and it must be
                // read before any other native call.
                throw new InvalidOperationException(
                    $"Failed to save credentials. Error: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(credPtr);
        }
    }

    private static string? LoadFromVault(string target)
    {
        // Every read failure, including a target that does not exist, comes back as null rather
        // than an exception.
        if (!CredReadW(target, CRED_TYPE_GENERIC, 0, out var credPtr))
        {
            return null;
        }

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL_READ>(credPtr);
            // The byte size is halved to get UTF-16 characters, e.g. "abc" is stored as 6 bytes
            // and read as 3 chars; a zero-size blob yields null, so a saved empty string reads
            // back as null.
            return cred.CredentialBlobSize > 0
                ? Marshal.PtrToStringUni(cred.CredentialBlob, (int)(cred.CredentialBlobSize / 2))
                : null;
        }
        finally
        {
            // The CREDENTIAL_READ copy holds pointers into this buffer, so every string must be
            // copied out before this call.
            CredFree(credPtr);
        }
    }

    private static void DeleteFromVault(string target)
    {
        // The result is ignored, so deleting a target that is not there simply returns.
        CredDeleteW(target, CRED_TYPE_GENERIC, 0);
    }

    public static void SaveSubscriptionToken(string token)
    {
        SaveToVault(SubscriptionTarget, "WelmeTor", token);
    }

    public static string? LoadSubscriptionToken()
    {
        return LoadFromVault(SubscriptionTarget);
    }

    public static void DeleteSubscriptionToken()
    {
        DeleteFromVault(SubscriptionTarget);
    }

    public static void SaveBookingSyncToken(string token)
    {
        SaveToVault(BookingSyncTarget, "WelmeTor", token);
    }

    public static string? LoadBookingSyncToken()
    {
        return LoadFromVault(BookingSyncTarget);
    }

    public static void DeleteBookingSyncToken()
    {
        DeleteFromVault(BookingSyncTarget);
    }

    // ---- Cloud storage and e-mail provider secrets: one entry per provider, holding the
    // provider's credential fields as a JSON object ("WelmeTor_Cloud_<provider>",
    // "WelmeTor_Email_<provider>"). The older layouts are read only to migrate them.

    private const string LegacyAzureTarget = "WelmeTor_AzureStorage";
    private const string LegacySmtpTarget = "WelmeTor_Smtp";

    /// <summary>
    /// The target embeds the enum member's name, so renaming a member changes the target and
    /// existing entries are no longer found under it.
    /// </summary>
    private static string CloudTarget(WelmeTor.Models.CloudStorageProvider provider) => $"WelmeTor_Cloud_{provider}";
    private static string EmailTarget(WelmeTor.Models.EmailProvider provider) => $"WelmeTor_Email_{provider}";

    public static void SaveCloudProviderCredentials(WelmeTor.Models.CloudStorageProvider provider, Dictionary<string, string> credentials)
        => SaveFields(CloudTarget(provider), credentials);

    public static Dictionary<string, string> LoadCloudCredentials(WelmeTor.Models.CloudStorageProvider provider)
        => LoadFields(CloudTarget(provider));

    /// <summary>
    /// A provider with no entry, or an entry without the key, gives null.
    /// </summary>
    public static string? LoadCloudCredential(WelmeTor.Models.CloudStorageProvider provider, string key)
        => LoadCloudCredentials(provider).GetValueOrDefault(key);

    public static void SaveEmailProviderCredentials(WelmeTor.Models.EmailProvider provider, Dictionary<string, string> credentials)
        => SaveFields(EmailTarget(provider), credentials);

    public static Dictionary<string, string> LoadEmailCredentials(WelmeTor.Models.EmailProvider provider)
        => LoadFields(EmailTarget(provider));

    public static string? LoadEmailCredential(WelmeTor.Models.EmailProvider provider, string key)
        => LoadEmailCredentials(provider).GetValueOrDefault(key);

    /// <summary>The settings-version-1 Azure connection string, if one is still stored.</summary>
    public static string? LoadAzureConnectionString() => LoadFromVault(LegacyAzureTarget);

    public static void DeleteAzureConnectionString() => DeleteFromVault(LegacyAzureTarget);

    /// <summary>The settings-version-2 SMTP login: the entry's user name and its secret.</summary>
    public static (string? Username, string? Password) LoadCredentials()
    {
        if (!CredReadW(LegacySmtpTarget, CRED_TYPE_GENERIC, 0, out var credPtr))
        {
            return (null, null);
        }

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL_READ>(credPtr);
            // The legacy SMTP entry keeps the login in the credential's user name field and the
            // password in the blob.
            var user = Marshal.PtrToStringUni(cred.UserName);
            var password = cred.CredentialBlobSize > 0
                ? Marshal.PtrToStringUni(cred.CredentialBlob, (int)(cred.CredentialBlobSize / 2))
                : null;
            return (user, password);
        }
        finally
        {
            CredFree(credPtr);
        }
    }

    public static void DeleteCredentials() => DeleteFromVault(LegacySmtpTarget);

    /// <summary>
    /// Settings version 3 kept one entry per field ("WelmeTor_Email_SMTP_Password"); they are folded
    /// into the per-provider entry, which wins where both hold a field, and then deleted.
    /// </summary>
    public static void MigratePerFieldToPerProvider()
    {
        foreach (var provider in Enum.GetValues<WelmeTor.Models.EmailProvider>())
        {
            // Each provider's per-field targets are its per-provider target plus "_" plus a field
            // key from the registry, so only fields the registry lists are migrated.
            Fold(EmailTarget(provider), WelmeTor.Models.EmailProviderRegistry.GetFields(provider).Select(f => f.Key));
        }

        foreach (var provider in Enum.GetValues<WelmeTor.Models.CloudStorageProvider>())
        {
            Fold(CloudTarget(provider), WelmeTor.Models.CloudProviderRegistry.GetFields(provider).Select(f => f.Key));
        }

        static void Fold(string target, IEnumerable<string> keys)
        {
            // Starting from the current per-provider fields and using TryAdd means an existing
            // field is never overwritten by its per-field value.
            var fields = LoadFields(target);
            var found = new List<string>();
            foreach (var key in keys)
            {
                if (LoadFromVault(target + "_" + key) is not { } value) continue;
                fields.TryAdd(key, value);
                found.Add(key);
            }

            // With nothing found no write happens, so providers without legacy entries are left as
            // they are, and running the migration again does nothing.
            if (found.Count == 0) return;
            // Saving before deleting means that if SaveToVault throws, the per-field entries stay
            // in place and are folded again on the next run.
            SaveFields(target, fields);
            foreach (var key in found) DeleteFromVault(target + "_" + key);
        }
    }

    private static void SaveFields(string target, Dictionary<string, string> fields)
    {
        // An empty dictionary removes the entry instead of storing an empty JSON object.
        if (fields.Count == 0)
        {
            DeleteFromVault(target);
            return;
        }

        SaveToVault(target, "WelmeTor", System.Text.Json.JsonSerializer.Serialize(fields));
    }

    private static Dictionary<string, string> LoadFields(string target)
    {
        var json = LoadFromVault(target);
        // A missing entry, a JSON null and unparsable JSON all come back as an empty dictionary,
        // so callers never see null.
        if (string.IsNullOrEmpty(json)) return new Dictionary<string, string>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }
        catch (System.Text.Json.JsonException)
        {
            return new Dictionary<string, string>();
        }
    }
}
