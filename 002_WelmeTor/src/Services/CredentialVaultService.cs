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

            if (!CredWriteW(ref cred, 0))
            {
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
        if (!CredReadW(target, CRED_TYPE_GENERIC, 0, out var credPtr))
        {
            return null;
        }

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL_READ>(credPtr);
            return cred.CredentialBlobSize > 0
                ? Marshal.PtrToStringUni(cred.CredentialBlob, (int)(cred.CredentialBlobSize / 2))
                : null;
        }
        finally
        {
            CredFree(credPtr);
        }
    }

    private static void DeleteFromVault(string target)
    {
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
}
