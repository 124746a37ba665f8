using System;

namespace SelraVik.Core;

/// Logging sinks the host assigns; by default messages are discarded.
public static class JalleliaLog
{
    public static Action<string, string> Info { get; set; } = (_, _) => { };
    public static Action<string, string> Error { get; set; } = (_, _) => { };
}
