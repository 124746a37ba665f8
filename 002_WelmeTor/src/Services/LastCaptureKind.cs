/*
 * Two capture kinds; Manual is zero and the default.
 */
namespace WelmeTor.Services;

public enum LastCaptureKind
{
    Manual,
    AutoSilent,
}
