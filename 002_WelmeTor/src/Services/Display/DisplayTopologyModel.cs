using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services.Display;

/// <summary>
/// One graphics adapter (physical GPU). <paramref name="Vendor"/> is the raw PCIe vendor id
/// ("10DE" = NVIDIA, "8086" = Intel) — informational only; <paramref name="Kind"/>
/// ("discrete"/"integrated") is what drives classification.
/// </summary>
public sealed record DisplayAdapter(string Name, string Vendor, string Kind, int Index)
{
    // GPU inventory entry as plain data: {name, vendor, kind, index}.
    public Dictionary<string, object?> ToDict() => new()
    {
        ["name"] = Name,
        ["vendor"] = Vendor,
        ["kind"] = Kind,
        ["index"] = Index,
    };

    /// <summary>Comparison key across an adapter re-enumeration: Name + Kind + Index only.</summary>
    public string HashKey => $"{Name}/{Kind}/{Index}";
}

/// <summary>
/// A logical display driven by an integrated GPU while a discrete GPU is present, surfaced so
/// callers no longer restate it by hand.
/// </summary>
public sealed record DisplayOnIntegratedGpu(
    DisplayLayout Display,
    string IntegratedName,
    IReadOnlyList<string> DiscreteNames,
    bool DiscreteDrivesAnyDisplay);

/// <summary>
/// Pure classification rules over adapter and display-layout inventories. No P/Invoke, no
/// environment access, no file IO — a function of (gpus, layouts) only.
/// </summary>
public static class DisplayAdapterRules
{
    public const string Discrete = "discrete";
    public const string Integrated = "integrated";

    /// <summary>
    /// A logical display whose serving GPU is integrated WHILE a discrete GPU is present is
    /// reported as mis-driven. Returns nothing when no discrete GPU is present.
    /// </summary>
    public static List<DisplayOnIntegratedGpu> Classify(
        IEnumerable<DisplayLayout> layouts,
        IEnumerable<GraphicsAdapter> gpus)
    {
        var discrete = gpus
            .Where(g => g.Kind == Discrete)
            .Select(g => g.Description)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (discrete.Count == 0) return new List<DisplayOnIntegratedGpu>();

        var layoutsList = layouts.ToList();
        bool discreteDrivesAny = layoutsList.Any(d => d.Adapter?.Kind == Discrete);
        return layoutsList
            .Where(d => d.Adapter?.Kind == Integrated)
            .Select(d => new DisplayOnIntegratedGpu(d, d.Adapter!.Name!, discrete, discreteDrivesAny))
            .ToList();
    }

    // One-line user-facing description of the finding, ending with the suggested cable move.
    public static string Describe(DisplayOnIntegratedGpu f)
    {
        string discreteNames = string.Join(" / ", f.DiscreteNames);
        string siblingState = f.DiscreteDrivesAnyDisplay ? "drives another display" : "drives no display";
        return $"{f.Display.DeviceName} ({f.Display.FriendlyName}) is driven by {f.IntegratedName} " +
               $"(integrated); {discreteNames} (discrete) {siblingState} — move this display's cable to a " +
               $"port on the {f.DiscreteNames[0]}";
    }
}
