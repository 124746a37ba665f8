/*
 * Record carrying only a request id, which record equality compares by value.
 */
namespace WelmeTor.Models;

public record PendingEncoderBenchmark(
	string RequestId);
