/*
 * Record bundling a request id, mode, URL, host, optional port and credentials for a probe; the
 * vendor and three JSON strings default to null.
 */
namespace WelmeTor.Models;

public record PendingStreamProbe(
	string RequestId,
	string Mode,
	string Url,
	string Host,
	int? Port,
	string Username,
	string Password,
	bool Snapshot,
	string? Vendor = null,
	string? ReadJson = null,
	string? ReaderProfileJson = null,
	string? ApplyJson = null);
