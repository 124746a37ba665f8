namespace WelmeTor.Services;

/// <summary>
/// One button on a staff panel tile.
/// </summary>
/// <param name="Action">The staff action the button triggers.</param>
/// <param name="Label">The visible label.</param>
/// <param name="Primary">Whether the button is the tile's primary button.</param>
/// <param name="Enabled">Whether the button can be pressed.</param>
/// <param name="Argument">
/// The single opaque argument the action carries (for example a sim id);
/// null when the action needs none.
/// </param>
/// <param name="Icon">
/// The short decorative marker drawn before the label, as a glyph string;
/// null when the button has no marker.
/// </param>
public sealed record StaffTileButton(
    StaffAction Action,
    string Label,
    bool Primary = false,
    bool Enabled = true,
    string? Argument = null,
    string? Icon = null);
