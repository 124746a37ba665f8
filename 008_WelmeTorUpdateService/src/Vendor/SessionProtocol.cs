namespace WelmeTor.UpdateService.Vendor;

/// <summary>The vendor verbs of the session protocol, as they arrive upper-cased on the pipe.</summary>
internal static class SessionProtocol
{
    public const string VendorVerbStatus = "VENDOR_UPDATE_STATUS";
    public const string VendorVerbCheck = "VENDOR_UPDATE_CHECK";
    public const string VendorVerbStage = "VENDOR_UPDATE_STAGE";
    public const string VendorVerbApply = "VENDOR_UPDATE_APPLY";
    public const string VendorVerbLockStatus = "VENDOR_LOCK_STATUS";
    public const string VendorVerbLockApply = "VENDOR_LOCK_APPLY";
}
