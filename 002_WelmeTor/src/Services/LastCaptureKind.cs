using System.Text.Json;
using WelmeTor.Helpers;

namespace WelmeTor.Services;

public enum LastCaptureKind
{
    Manual,
    AutoSilent,
}
