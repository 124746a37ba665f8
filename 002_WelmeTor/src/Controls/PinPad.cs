using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelmeTor.Controls;

/// <summary>
/// The touch number pad: digits 1–9 and 0, a back key and an accept key, each reported through
/// the actions handed to <see cref="Build"/>.
/// </summary>
public sealed class PinPad : UniformGrid
{
    public PinPad()
    {
        Columns = 3;
    }

    /// <summary>(Re)builds the keys: 1 2 3 / 4 5 6 / 7 8 9 / ⌫ 0 accept.</summary>
    public void Build(Action<char> digit, Action back, string acceptLabel, Action accept)
    {
        Children.Clear();
        foreach (var d in "123456789")
        {
            Children.Add(Key(d.ToString(), () => digit(d)));
        }
        Children.Add(Key("⌫", back));
        Children.Add(Key("0", () => digit('0')));
        var ok = Key(acceptLabel, accept);
        ok.SetResourceReference(StyleProperty, "TouchTilePrimaryButton");
        Children.Add(ok);
    }

    private static Button Key(string label, Action pressed)
    {
        var button = new Button { Content = label, MinWidth = 88, MinHeight = 72 };
        button.SetResourceReference(StyleProperty, "TouchTileButton");
        button.Click += (_, _) => pressed();
        return button;
    }
}
