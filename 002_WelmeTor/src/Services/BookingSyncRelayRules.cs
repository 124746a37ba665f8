using System.Security.Cryptography;
using System.Text;

namespace WelmeTor.Services;

/// <summary>
/// Cold-open proto project 137's two decisions, pure so they stay unit-testable: what to do
/// with the navigation's reply, and what hash the server recomputes on intake.
/// </summary>
public static class BookingSyncRelayRules
{
    public enum Action
    {
        /// <summary>Post the reply to /results.</summary>
        PostResult,

        /// <summary>Post to /fail instead: the server abandons the relay and the booking's next
        /// dashboard poll opens a fresh one. A rejection must never become an opener.</summary>
        Fail,
    }

    /// <param name="Stop">Stop the remaining steps after this reply.</param>
    public sealed record Step(Action Action, string? FailKind, bool Stop, bool LatchReconnect);

    public static Step AfterReply(int httpStatus, bool isJson, bool stopOnError)
    {
        if (httpStatus is 401 or 403)
            return new Step(Action.PostResult, null, stopOnError, LatchReconnect: true);
        if (!isJson)
            return new Step(Action.Fail, "challenge", Stop: true, LatchReconnect: true);
        var succeeded = httpStatus is >= 200 and < 300;
        return new Step(Action.PostResult, null, Stop: !succeeded && stopOnError, LatchReconnect: false);
    }

    /// <summary>
    /// The server recomputes exactly this on intake and stores the mismatch rather than refusing;
    /// the answer is not proof of what it says.
    /// </summary>
    public static string ContentHash(string body)
        => System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
}
