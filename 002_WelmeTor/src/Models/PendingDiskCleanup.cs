/*
 * Immutable record pairing a request id and action with a read-only list of cleanup targets.
 */
namespace WelmeTor.Models;

public record PendingDiskCleanup(
	string RequestId,
	string Action,
	IReadOnlyList<DiskCleanupTargetRequest> Targets);
