/*
 * Decides whether an observed projector power change was caused by a pending command or was simply
 * observed, and tells the caller whether to keep, consume or extend that pending cause. The checks
 * run in a fixed order: an Unknown target first, then a pending cause that has not yet expired,
 * then an Unknown starting state.
 */
namespace WelmeTor.Services.Projector;

/// <summary>Which cause an observed projector power change is attributed to.</summary>
public readonly record struct PowerChangeAttribution(
    string Reason,
    int? BookingId,
    string? CommandId,
    PendingDisposition Disposition,
    string? ActionId = null,
    PinPrincipal? Pin = null);

/// <summary>Decides which cause a projector power change is attributed to.</summary>
public static class ProjectorPowerChangeAttribution
{
    public const string Observed = "observed";
    public const string Startup = "startup";

    public static PowerChangeAttribution Decide(
        ProjectorPowerState from, ProjectorPowerState to,
        ProjectorPendingCause? pending, DateTime nowUtc)
    {
        // An Unknown reading is never credited to a command and leaves any pending cause
        // untouched.
        if (to == ProjectorPowerState.Unknown)
        {
            return new PowerChangeAttribution(
                Observed, null, null, PendingDisposition.Keep);
        }

        // A cause whose expiry equals or precedes nowUtc is treated as absent.
        if (pending is { } cause && cause.ExpiresUtc > nowUtc)
        {
            if (to == cause.Expected)
            {
                return new PowerChangeAttribution(
                    cause.Reason, cause.BookingId, cause.CommandId,
                    PendingDisposition.Consume, cause.ActionId, cause.Pin);
            }

            // Intermediate states keep the cause alive: with On expected, a Warming reading yields
            // Extend, and a restart cause may pass through Off.
            var passingThrough =
                (to == ProjectorPowerState.Warming && cause.Expected == ProjectorPowerState.On)
                || (to == ProjectorPowerState.Cooling && cause.Expected == ProjectorPowerState.Off)
                || (to == ProjectorPowerState.Off && cause.IsRestart);
            if (passingThrough)
            {
                return new PowerChangeAttribution(
                    cause.Reason, cause.BookingId, cause.CommandId,
                    PendingDisposition.Extend, cause.ActionId, cause.Pin);
            }

            // A settled state that differs from the expected one clears the cause without
            // crediting it.
            if (to is ProjectorPowerState.On or ProjectorPowerState.Off)
            {
                return new PowerChangeAttribution(
                    Observed, null, null, PendingDisposition.Consume);
            }

            return new PowerChangeAttribution(
                Observed, null, null, PendingDisposition.Keep);
        }

        // The first real reading after Unknown is labelled startup.
        if (from == ProjectorPowerState.Unknown)
        {
            return new PowerChangeAttribution(
                Startup, null, null, PendingDisposition.Keep);
        }

        return new PowerChangeAttribution(
            Observed, null, null, PendingDisposition.Keep);
    }
}
