/*
 * Asks WinVerifyTrust whether a file carries a valid Authenticode signature and passes back its
 * HRESULT, where 0 means accepted. The public overload tries a cache-only pass first and retries
 * with URL retrieval only when that fails. VerifyTrust marshals two sequential structs into
 * unmanaged memory, makes one native call and frees every buffer in finally.
 */
using System.Runtime.InteropServices;

namespace GspTools.Host;

// Authenticode verification through WinVerifyTrust.
internal static class GsProAuthenticode
{
    /// <summary>
    /// True when WinVerifyTrust accepts the file's Authenticode signature under the
    /// Authenticode Verification action. Signature only — WHO signed it is a separate
    /// question, and a valid signature from anyone else must still fail that test.
    /// </summary>
    public static bool IsSignatureValid(string path) => IsSignatureValid(path, out _);

    /// <summary>Like <see cref="IsSignatureValid(string)"/> but returns the HRESULT
    /// so the caller can say WHY it failed.</summary>
    public static bool IsSignatureValid(string path, out int code)
    {
        // Cached retrieval first; only when that fails, allow URL retrieval.
        code = VerifyTrust(path, cacheOnly: true);
        if (code == 0) return true;

        // Any nonzero first result triggers this second pass, so the code handed back is always
        // this call's and the cache-only HRESULT is lost.
        code = VerifyTrust(path, cacheOnly: false);
        return code == 0;
    }

    private static int VerifyTrust(string path, bool cacheOnly)
    {
        // cbStruct carries each struct's marshaled size, which the native API reads to know how
        // much of the structure the caller filled in.
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>() };
        var wvt = new WinTrustData { cbStruct = (uint)Marshal.SizeOf<WinTrustData>() };
        var actionId = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        IntPtr pData = IntPtr.Zero;
        IntPtr pFileInfo = IntPtr.Zero;
        // Allocated before the try so that finally can always free it, even when a later
        // allocation throws.
        IntPtr pwszPath = Marshal.StringToCoTaskMemUni(path);

        try
        {
            fileInfo.pcwszFilePath = pwszPath;
            pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the destination is freshly allocated memory with no
            // earlier structure in it to release.
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            wvt.dwUIChoice = WTD_UI_NONE;
            wvt.fdwRevocationChecks = WTD_REVOKE_NONE;
            wvt.dwUnionChoice = WTD_CHOICE_FILE;
            wvt.pFile = pFileInfo;
            wvt.dwStateAction = WTD_STATEACTION_IGNORE;
            wvt.dwProvFlags = cacheOnly ? WTD_CACHE_ONLY_URL_RETRIEVAL : 0;

            pData = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(wvt, pData, false);

            // A zero return means the signature was accepted; any exception from the marshaling
            // steps instead becomes a nonzero failure HRESULT below.
            return WinVerifyTrust(new IntPtr(-1), ref actionId, pData);
        }
        catch { return unchecked((int)0x80004005); }
        finally
        {
            // These pointers stay zero when an earlier step threw, so each buffer is freed only if
            // it was actually allocated.
            if (pData != IntPtr.Zero) Marshal.FreeCoTaskMem(pData);
            if (pFileInfo != IntPtr.Zero) Marshal.FreeCoTaskMem(pFileInfo);
            Marshal.FreeCoTaskMem(pwszPath);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    private const uint WTD_UI_NONE                    = 2;
    private const uint WTD_REVOKE_NONE                = 0x00000000;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL   = 0x00001000;
    private const uint WTD_CHOICE_FILE                = 1;
    private const uint WTD_STATEACTION_IGNORE         = 0x00000000;

    /// <summary>
    /// Sequential layout keeps the fields in declared order to match the native structure, so
    /// reordering or dropping a field shifts every later one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
