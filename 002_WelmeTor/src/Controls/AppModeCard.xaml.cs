using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

// The startup mode card: one logo-tile button per app mode offered. A single choice renders as
// well as three.
public sealed class AppModeCard : StackPanel
{
    private readonly WrapPanel _tiles = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly List<LogoTile> _made = [];

    public AppModeCard()
    {
        Children.Add(_tiles);
    }

    public event Action<AppModeTile>? Chosen;

    public void Render(IReadOnlyList<AppModeTile> tiles)
    {
        while (_made.Count < tiles.Count)
        {
            var tile = new LogoTile();
            tile.Tapped += t => Chosen?.Invoke(t);
            _made.Add(tile);
            _tiles.Children.Add(tile);
        }
        while (_made.Count > tiles.Count)
        {
            _tiles.Children.Remove(_made[^1]);
            _made.RemoveAt(_made.Count - 1);
        }
        for (var i = 0; i < tiles.Count; i++)
        {
            _made[i].Render(tiles[i]);
        }
        // Rows of up to 3, centred: cap width = 3 tiles plus their gutters.
        var gutter = TryFindResource("BaySpaceClose") is double d ? d : 8d;
        _tiles.MaxWidth = Math.Min(tiles.Count, 3) * (420d + 2 * gutter) + 1;
    }
}
