namespace WelmeTor.Models;

/// <summary>Plan-based editability for the settings tabs. Each section's
/// <see cref="FieldAccess"/> drives whether the section is shown and whether
/// it can be edited. v1.3.43.</summary>
public class SectionPolicy
{
    public FieldAccess Access { get; set; }
    public bool IsEditable => Access == FieldAccess.Editable;
    public bool IsVisible  => Access != FieldAccess.Hidden;
}

public class PolicyInfo
{
    public SectionPolicy GameSetup    { get; set; } = new();
    public SectionPolicy Branding     { get; set; } = new();
    public SectionPolicy AccentColors { get; set; } = new();
    public SectionPolicy FooterLinks  { get; set; } = new();
    public SectionPolicy VideoBuffer  { get; set; } = new();
    public SectionPolicy AutoTrigger  { get; set; } = new();
    public SectionPolicy SponsoredHoles { get; set; } = new();

    /// <summary>Fallback policy for a subscription: every section read-only,
    /// with FooterLinks hidden.</summary>
    public static PolicyInfo SubscriptionDefault() => new()
    {
        GameSetup      = new SectionPolicy { Access = FieldAccess.ReadOnly },
        Branding       = new SectionPolicy { Access = FieldAccess.ReadOnly },
        AccentColors   = new SectionPolicy { Access = FieldAccess.ReadOnly },
        FooterLinks    = new SectionPolicy { Access = FieldAccess.Hidden },
        VideoBuffer    = new SectionPolicy { Access = FieldAccess.ReadOnly },
        AutoTrigger    = new SectionPolicy { Access = FieldAccess.ReadOnly },
        SponsoredHoles = new SectionPolicy { Access = FieldAccess.ReadOnly },
    };
}
