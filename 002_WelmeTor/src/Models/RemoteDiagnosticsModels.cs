/*
 * Immutable records carried in a remote diagnostics payload, where each request slot is nullable
 * so any subset can be present.
 */
namespace WelmeTor.Models;

public record RemoteVerboseLogging(IReadOnlyList<string> Categories, DateTime ExpiresAtUtc);

public record DiskCleanupTargetRequest(string Key, int RetainDays);

public record PendingGsproLicense(string RequestId, string Action, string Key);

/// <summary>
/// The first four slots must be given positionally; the rest default to null, and ProcessCommands
/// holds a list beside the single ProcessCommand.
/// </summary>
public record RemoteDiagnosticsPayload(
    PendingSupportCapture? Capture,
    RemoteVerboseLogging? VerboseLogging,
    PendingProcessCommand? ProcessCommand,
    PendingEncoderBenchmark? EncoderBenchmark,
    PendingNetworkScan? NetworkScan = null,
    PendingStreamProbe? StreamProbe = null,
    PendingProjectorLocalConfig? ProjectorLocalConfig = null,
    PendingDiskCleanup? DiskCleanup = null,
    PendingGsproLicense? GsproLicense = null,
    IReadOnlyList<PendingProcessCommand>? ProcessCommands = null);
