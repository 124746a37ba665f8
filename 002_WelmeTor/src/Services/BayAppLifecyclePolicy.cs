using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Rules for the simulator apps' lifecycle on the bay: when a stop counts as unsettled,
/// how long it may stay so, and how staff asks to start or close an app are answered.
/// </summary>
public static class BayAppLifecyclePolicy
{
    public const string StaffControlsReason = "staff_controls";
    public const string AppAnswerReason = "app_answer";
    public const string ModeSwitchReason = "mode_switch";

    public static readonly TimeSpan CaptureWaitLimit = TimeSpan.FromSeconds(60);

    /// <summary>Window for an unsettled stop to settle.</summary>
    public static readonly TimeSpan StopSettleLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Did the stop request end without the simulator stopping?
    /// </summary>
    public static bool StopUnsettled(string outcome) =>
        outcome is "stop_failed" or "close_failed";

    /// <summary>
    /// The end of the settle window, given when the unsettled stop ended;
    /// <see langword="null"/> when there is nothing to time against.
    /// </summary>
    public static DateTime? SettleDeadline(DateTime? unsettledStopEndedUtc) =>
        unsettledStopEndedUtc is { } ended ? ended + StopSettleLimit : null;

    public static bool GsproManaged(BookingOptions? options) =>
        options?.Gspro?.LaunchMode is GsproLaunchMode.Launcher or GsproLaunchMode.Direct;

    public static Dictionary<string, object?> WithJalleliaApp(Dictionary<string, object?> context, string? app)
    {
        if (!string.IsNullOrEmpty(app))
            context["jallelia_app"] = app;
        return context;
    }

    public static Dictionary<string, object?> WithChoiceId(Dictionary<string, object?> context, string? choiceId)
    {
        if (string.IsNullOrEmpty(choiceId))
            return context;
        context ??= new Dictionary<string, object?>();
        context["choice_id"] = choiceId;
        return context;
    }

    public static Dictionary<string, object?> WithPassId(Dictionary<string, object?> context, string? passId)
    {
        if (string.IsNullOrEmpty(passId))
            return context;
        context ??= new Dictionary<string, object?>();
        context["pass_id"] = passId;
        return context;
    }

    public static Dictionary<string, object?> WithChoiceAndPass(
        Dictionary<string, object?> context, string? choiceId, string? passId)
        => WithPassId(WithChoiceId(context, choiceId), passId);

    /// <summary>
    /// The answer to a staff ask to start or close an app, given whether the app is
    /// managed and whether it is running.
    /// </summary>
    public static StaffAppVerdict DecideStaffAsk(bool start, bool managed, bool running)
    {
        if (!managed)
            return StaffAppVerdict.NotManaged;
        if (start)
            return running ? StaffAppVerdict.AlreadyRunning : StaffAppVerdict.Start;
        return running ? StaffAppVerdict.Close : StaffAppVerdict.AlreadyClosed;
    }
}
