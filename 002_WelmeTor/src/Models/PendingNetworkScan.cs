/*
 * Record holding a request id plus read-only lists of scan kinds and RTSP probe paths.
 */
namespace WelmeTor.Models;

public record PendingNetworkScan(
	string RequestId,
	IReadOnlyList<string> Kinds,
	IReadOnlyList<string> RtspProbePaths);
