/*
 * Record pairing a request id and action with configuration passed as a raw JSON string.
 */
namespace WelmeTor.Models;

public record PendingProjectorLocalConfig(
	string RequestId,
	string Action,
	string ConfigJson);
