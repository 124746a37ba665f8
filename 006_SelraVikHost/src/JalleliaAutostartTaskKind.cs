using System.Text.Json;
using SelraVik.Core;

namespace SelraVik.Host;

/// <summary>What kind of autostart task is registered.</summary>
public enum JalleliaAutostartTaskKind
{
    Absent,
    WelmeTor,
    Other,
    Elevated,
}
