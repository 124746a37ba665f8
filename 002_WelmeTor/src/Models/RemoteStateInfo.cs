using System;

// ==========================================
// File: WelmeTor/Models/RemoteLockInfo.cs
// ==========================================

namespace WelmeTor.Models
{
    /// <summary>
    /// Parsed remote lock (admin lock) state.
    /// </summary>
    public record RemoteLockInfo(
        DateTime ExpiresAtUtc,
        string Message,
        DateTime? UpdatedAtUtc,
        RemoteLockActions Actions = null,
        string Purpose = null,
        string Id = null,
        string Mode = null,
        WelmeTor.Services.EntryStateInfo State = null);
}

// ==========================================
// File: WelmeTor/Models/ProjectorOverrideInfo.cs
// ==========================================

namespace WelmeTor.Models
{
    /// <summary>
    /// Parsed projector override state.
    /// </summary>
    public record ProjectorOverrideInfo(
        DateTime ExpiresAtUtc,
        bool UntilBooking,
        DateTime? UpdatedAtUtc = null,
        string Mode = null);
}

// ==========================================
// File: WelmeTor/Models/RemoteUnlockInfo.cs
// ==========================================

namespace WelmeTor.Models
{
    /// <summary>
    /// Parsed remote unlock state.
    /// </summary>
    public record RemoteUnlockInfo(
        DateTime ExpiresAtUtc,
        bool UntilBooking,
        DateTime? UpdatedAtUtc = null,
        RemoteUnlockActions Actions = null,
        string Purpose = null,
        bool ThroughBooking = false,
        int? ForBookingId = null,
        string Id = null,
        string Mode = null,
        bool? YieldsToBooking = null,
        string IfBooking = null,
        WelmeTor.Services.EntryStateInfo State = null);

    /// <summary>
    /// Remote unlock action flags per device.
    /// </summary>
    public record RemoteUnlockActions(
        bool? Projector,
        bool? Simulator,
        bool? LaunchMonitor);
}
