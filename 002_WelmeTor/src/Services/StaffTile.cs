using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// One tile of the staff panel tile strip, rendered as the model describes it.
/// </summary>
/// <param name="Key">The stable per-tile key.</param>
/// <param name="Name">The tile title.</param>
/// <param name="Dot">The status dot's state.</param>
/// <param name="State">Plain-language state copy.</param>
/// <param name="Window">The strip's window provenance.</param>
/// <param name="Buttons">The tile's buttons.</param>
/// <param name="Gate">
/// The staff action a tap on the tile as a whole hands back; null when the
/// tile has none.
/// </param>
public sealed record StaffTile(
    string Key,
    string Name,
    StaffTileDot Dot,
    string State,
    string Window,
    IReadOnlyList<StaffTileButton> Buttons,
    StaffAction? Gate = null);
