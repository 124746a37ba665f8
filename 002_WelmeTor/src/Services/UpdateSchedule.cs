namespace WelmeTor.Services;

/// One armed app update: the target, the trigger that armed it, the command to report back to,
/// the deadline and the attempts so far. <see cref="AutoUpdateScheduler"/> is its only writer
/// (update-schedule.json).
public sealed record UpdateSchedule(string TargetVersion, UpdateTrigger Source, string? RequestId,
    DateTime DeadlineUtc, int Attempts, bool Acked)
{
    /// After this many failed installs the schedule stops trying; only a newer target or a force
    /// command re-arms it.
    public const int MaxAttempts = 3;

    public bool IsBlocked => Attempts >= MaxAttempts;

    /// Whether <paramref name="incoming"/> replaces this schedule: a newer target always does; for
    /// the same target only a stronger trigger does (policy, then floor, then command), and never
    /// over a blocked schedule.
    public bool Beats(UpdateSchedule incoming) =>
        AppUpdateService.IsNewerVersion(incoming.TargetVersion, TargetVersion)
        || (!IsBlocked && incoming.TargetVersion == TargetVersion && incoming.Source > Source);

    /// A command takes the armed schedule over: its id is the one to ack, and the deadline only
    /// ever tightens.
    public UpdateSchedule AdoptCommand(string requestId, DateTime commandDeadlineUtc) =>
        this with
        {
            RequestId = requestId,
            Source = UpdateTrigger.Command,
            DeadlineUtc = DeadlineUtc < commandDeadlineUtc ? DeadlineUtc : commandDeadlineUtc,
            Acked = false,
        };

    /// The installed version already reaches the target.
    public bool IsSatisfiedBy(string installedVersion) =>
        !AppUpdateService.IsNewerVersion(TargetVersion, installedVersion);
}
