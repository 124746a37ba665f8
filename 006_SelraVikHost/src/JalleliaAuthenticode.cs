using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SelraVik.Host;

/// <summary>The trust verdict on a setup package: Ok only when there are no problems; the signer's subject when one was read.</summary>
public sealed record JalleliaTrustVerdict(bool Ok, IReadOnlyList<string> Problems, string? Subject);

/// <summary>
/// Checks a downloaded setup package before it runs: a valid Authenticode signature
/// (WinVerifyTrust), the product's identity (<c>ProductName</c> and an allowed
/// <c>FileDescription</c>) and the version the host offered.
/// </summary>
public static class JalleliaAuthenticode
{
    public static JalleliaTrustVerdict VerifyPackage(string path, JalleliaProduct product, string version)
    {
        var problems = new List<string>();
        string? subject = null;
        if (!File.Exists(path)) return new JalleliaTrustVerdict(false, ["missing: " + path], null);

        if (!OperatingSystem.IsWindows())
            problems.Add("Authenticode cannot be checked on this system");
        else
        {
            var code = VerifyTrust(path);
            if (code != 0) problems.Add($"Authenticode signature not valid (WinVerifyTrust 0x{code:X8})");
            try
            {
                using var cert = X509Certificate.CreateFromSignedFile(path);
                subject = cert.Subject;
            }
            catch (Exception ex) { problems.Add("no signer: " + ex.Message); }
        }

        problems.AddRange(IdentityProblems(product, FileVersionInfo.GetVersionInfo(path), version));
        return new JalleliaTrustVerdict(problems.Count == 0, problems, subject);
    }

    /// <summary>The identity rule: the expected product name, an allowed description and the offered version.</summary>
    internal static IEnumerable<string> IdentityProblems(JalleliaProduct product, FileVersionInfo info, string version) =>
        IdentityProblems(product, info.ProductName, info.FileDescription, info.ProductVersion ?? info.FileVersion, version);

    internal static IEnumerable<string> IdentityProblems(JalleliaProduct product, string? productName,
        string? description, string? fileVersion, string version)
    {
        if (product.ExpectedProductName is null || product.ExpectedFileDescriptions is null)
        {
            yield return product.DisplayName + "'s identity cannot be verified";
            yield break;
        }
        if (!string.Equals(productName?.Trim(), product.ExpectedProductName, StringComparison.Ordinal))
            yield return $"ProductName is '{productName}', not '{product.ExpectedProductName}'";
        if (!product.ExpectedFileDescriptions.Contains(description?.Trim() ?? "", StringComparer.Ordinal))
            yield return $"FileDescription '{description}' is not one of {string.Join(", ", product.ExpectedFileDescriptions)}";
        if (!JalleliaVersions.Same(fileVersion, version))
            yield return $"package version {fileVersion ?? "none"} is not the offered {version}";
    }

    private static int VerifyTrust(string path)
    {
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        var pathPtr = Marshal.StringToCoTaskMemUni(path);
        var filePtr = IntPtr.Zero;
        var dataPtr = IntPtr.Zero;
        try
        {
            var file = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = pathPtr };
            filePtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,      // WTD_UI_NONE
                UnionChoice = 1,   // WTD_CHOICE_FILE
                File = filePtr,
            };
            dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPtr, false);
            return WinVerifyTrust(new IntPtr(-1), ref action, dataPtr);
        }
        catch { return unchecked((int)0x80004005); }
        finally
        {
            if (dataPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(dataPtr);
            if (filePtr != IntPtr.Zero) Marshal.FreeCoTaskMem(filePtr);
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public IntPtr FilePath, File, KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData, UrlReference;
        public uint ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }
}
