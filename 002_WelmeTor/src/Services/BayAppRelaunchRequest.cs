/*
 * Carries relaunch flags, downtime seconds and counts for two apps, plus reporting and
 * still-wanted callbacks.
 */
namespace WelmeTor.Services;

public sealed record BayAppRelaunchRequest(
    bool Gspro,
    int GsproDowntimeSeconds,
    int GsproCount,
    bool Jallelia,
    int JalleliaDowntimeSeconds,
    int JalleliaCount,
    Action<string, string> Report,
    Func<string, bool> StillWanted);
