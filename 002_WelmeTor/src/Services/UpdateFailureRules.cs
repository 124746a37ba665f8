namespace WelmeTor.Services;

/// <summary>
/// Turns a raw download/apply failure into what a staff member should be told.
/// </summary>
/// <remarks>
/// <see cref="UpdateFailureRules.Describe"/> chooses a sentence from a fixed set for
/// every recognised kind; only an unrecognised reason is shown, clipped.
/// </remarks>
public enum UpdateFailureKind
{
    /// <summary>The update service gave no reason at all.</summary>
    NotResponding,
    /// <summary>The service answered with an empty reason or a missing assembly: stale until it's restarted.</summary>
    ServiceNeedsRestart,
    /// <summary>Couldn't reach the server that holds the update.</summary>
    Network,
    /// <summary>The server answered with an error status instead of the update.</summary>
    ServerRefused,
    /// <summary>The update arrived but isn't a trustworthy WelmeTor binary.</summary>
    Damaged,
    Other,
}

/// <summary>Which half of the update the failure came from, for its wording.</summary>
public enum UpdateFailureStage
{
    Download,
    Install,
}

public static class UpdateFailureRules
{
    /// <summary>
    /// The longest unrecognised reason shown before it is clipped.
    /// </summary>
    const int MaxDetail = 200;

    /// <summary>
    /// Which kind of failure this is. The checks run in order, and the first match wins.
    /// </summary>
    public static UpdateFailureKind Classify(string? reason)
    {
        // The service reported no reason at all.
        if (reason == null)
            return UpdateFailureKind.NotResponding;
        var text = reason.Trim();
        if (text.Length == 0)
            return UpdateFailureKind.ServiceNeedsRestart;

        if (ContainsAny(text,
            "FileNotFoundException", "FileLoadException", "DllNotFoundException",
            "TypeLoadException", "MissingMethodException"))
            return UpdateFailureKind.ServiceNeedsRestart;

        if (ContainsAny(text, "status code does not indicate success"))
            return UpdateFailureKind.ServerRefused;

        if (ContainsAny(text, "SHA-256 mismatch", "truncated download",
            "not a Windows executable"))
            return UpdateFailureKind.Damaged;

        if (ContainsAny(text,
            "HttpRequestException", "SocketException", "AuthenticationException",
            "TaskCanceledException", "TimeoutException", "timed out",
            "No such host is known", "SSL connection could not be established",
            "connection attempt failed", "actively refused", "The operation was canceled"))
            return UpdateFailureKind.Network;

        return UpdateFailureKind.Other;
    }

    public static string Describe(UpdateFailureStage stage, string? reason)
    {
        var head = stage == UpdateFailureStage.Install ? "Install failed" : "Download failed";
        return Classify(reason) switch
        {
            UpdateFailureKind.NotResponding =>
                $"{head}: the WelmeTor Update Service is not responding. Restart the computer, then try again.",
            UpdateFailureKind.ServiceNeedsRestart =>
                $"{head}: the WelmeTor Update Service needs a restart. Restart the computer, then try again.",
            UpdateFailureKind.Network =>
                "Download failed: could not reach app.welmetor.com. Check this computer's internet connection.",
            UpdateFailureKind.ServerRefused =>
                "Download failed: the server did not provide the update (" + HttpStatus(reason!) + "). Try again later.",
            UpdateFailureKind.Damaged =>
                "Download failed: the file was damaged in transit. Try again.",
            _ => $"{head}: {Clip(reason!.Trim())}",
        };
    }

    static bool ContainsAny(string s, params string[] needles)
    {
        foreach (var n in needles)
            if (s.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static string HttpStatus(string reason)
    {
        // "…status code does not indicate success: 404 (Not Found)."
        var i = reason.IndexOf("success:", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            var rest = reason[(i + "success:".Length)..].TrimStart();
            var digits = 0;
            while (digits < rest.Length && char.IsDigit(rest[digits])) digits++;
            if (digits > 0) return "HTTP " + rest[..digits];
        }
        return "an HTTP error";
    }

    static string Clip(string s)
    {
        if (s.Length > MaxDetail) s = s[..MaxDetail].TrimEnd() + "…";
        return s.EndsWith('.') || s.EndsWith('…') ? s : s + ".";
    }
}
