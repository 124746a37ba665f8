using System.Collections.Generic;

namespace WelmeTor.Models;

/// <summary>Projector control settings: whether the projector is enabled,
/// how to reach it, the command set it speaks and the session automation
/// around it.</summary>
public class ProjectorOptions
{
    /// <summary>Whether the projector is enabled; null when unset.</summary>
    public bool? Enabled { get; set; }
    /// <summary>Protocol the projector speaks. Defaults to <c>"pjlink"</c>.</summary>
    public string Protocol { get; set; } = "pjlink";
    public string Host { get; set; } = "";
    public int? Port { get; set; }
    public string? Password { get; set; }

    public ProjectorCommandSet? CommandSet { get; set; }
    public ProjectorAutomationOptions Automation { get; set; } = new();
}

/// <summary>Automation choices captured in the Projector settings panel:
/// whether golfer sessions turn the projector on/off at all, how far ahead of
/// the tee-time countdown it powers on, and how idle time is handled.</summary>
public class ProjectorAutomationOptions
{
    /// <summary>Whether the bay powers the projector on when a golfer arrives.
    /// Default on.</summary>
    public bool AutoOn { get; set; } = true;
    /// <summary>Whether the bay powers the projector off when the session ends.
    /// Default on.</summary>
    public bool AutoOff { get; set; } = true;
    /// <summary>Minutes before the tee-time countdown target that the
    /// projector powers on. Default 5.</summary>
    public int ProjectorOnBeforeMinutes { get; set; } = 5;
    /// <summary>Minutes within which two arrivals share one projector-on
    /// cycle rather than triggering a fresh off→on. Default 15.</summary>
    public int ProjectorStayOnGapMinutes { get; set; } = 15;
    /// <summary>Minutes a projector may sit idle before a staff prompt appears
    /// asking whether to power it off. Nullable: null means "inherit the
    /// shop-wide default."</summary>
    public int? ProjectorAlertAfterMinutes { get; set; }
    /// <summary>Minutes an idle projector may stay on before it turns itself
    /// off.</summary>
    public int ProjectorOffAfterMinutes { get; set; }
}

/// <summary>The projector commands and queries a simulator can send, held in
/// config so a projector with different conventions can be supported
/// without new code.</summary>
public class ProjectorCommandSet
{
    /// <summary>Action name → command definition.</summary>
    public Dictionary<string, ProjectorCommand> Commands { get; set; } = new();

    /// <summary>Field name → read-only projector query.</summary>
    public Dictionary<string, ProjectorInfoQuery> Info { get; set; } = new();

    /// <summary>TCP port the projector client connects to.</summary>
    public int DefaultPort { get; set; }

    /// <summary>Connect/read timeout bounds, in milliseconds.</summary>
    public int ConnectTimeoutMs { get; set; } = 3000;
    public int ReadWindowMs { get; set; } = 3000;
    /// <summary>Delay between commands, in milliseconds.</summary>
    public int SettleDelayMs { get; set; }
    /// <summary>Line terminator appended to every outgoing command.</summary>
    public string? ReplyTerminator { get; set; }
    /// <summary>Seconds to wait after a power-on and a power-off command.</summary>
    public int PowerOnSeconds { get; set; }
    public int PowerOffSeconds { get; set; }
}

/// <summary>A single projector command: the text to send and, optionally, a
/// reply→outcome map. <see cref="Responses"/> is null when no reply mapping
/// is configured.</summary>
public class ProjectorCommand
{
    public string Send { get; set; } = "";
    public Dictionary<string, string>? Responses { get; set; }
}

/// <summary>A read-only projector query.</summary>
public class ProjectorInfoQuery
{
    /// <summary>Pattern for the reply value this query yields. Null means the
    /// query yields no value.</summary>
    public string? ValuePattern { get; set; }
    /// <summary>The query command text.</summary>
    public string Send { get; set; } = "";
    /// <summary>Whether the query is skipped while the projector is off.
    /// Default true.</summary>
    public bool OnlyWhenOn { get; set; } = true;
}
