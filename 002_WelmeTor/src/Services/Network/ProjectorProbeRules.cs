using System.Text.RegularExpressions;

namespace WelmeTor.Services.Network;

// What each protocol's replies mean, apart from the sockets that carry them, so the
// difference between "we reach a PJLink device" and "we reach a BenQ" is testable.
public static class ProjectorProbeRules
{
    public enum PjLinkGreeting { NotPjLink, Open, Authenticated }

    // A POW status such as "*POW=ON#".  Deliberately not the bare "*POW=?#" query echo,
    // and not "*POWx=..." on some other command.
    static readonly Regex BenqPower = new(@"\*POW=(?!\?#)[^#]*#", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // LG's ack is "a 01 OK0x\r", possibly run together with the next ack.
    static readonly Regex LgAck = new(@"\ba\s+01\s+(OK|NG)[0-9A-Za-z]*x", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsBenqReply(string reply)
        => !string.IsNullOrEmpty(reply)
           && (BenqPower.IsMatch(reply) || reply.Contains("Block item", StringComparison.OrdinalIgnoreCase));

    public static bool IsLgReply(string reply)
        => !string.IsNullOrEmpty(reply) && LgAck.IsMatch(reply);

    // PJLink greets with "PJLINK 0\r" (open) or "PJLINK 1 <digest salt>" (authenticated).
    // Anything else -- a rejection page, silence behind our read timeout -- is not PJLink.
    public static PjLinkGreeting ClassifyPjLinkGreeting(string greeting)
    {
        if (string.IsNullOrEmpty(greeting)) return PjLinkGreeting.NotPjLink;
        string g = greeting.TrimStart();
        if (g.StartsWith("PJLINK 1", StringComparison.OrdinalIgnoreCase)) return PjLinkGreeting.Authenticated;
        if (g.StartsWith("PJLINK 0", StringComparison.OrdinalIgnoreCase)) return PjLinkGreeting.Open;
        return PjLinkGreeting.NotPjLink;
    }
}
