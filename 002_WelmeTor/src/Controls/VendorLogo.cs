/*
 * Draws a logo as WPF Path shapes on a Canvas held by a Viewbox with uniform stretch, so it scales
 * to any size and keeps its proportions. Setting Kind or InkKey clears the canvas and redraws
 * everything, and the constructor draws once with the default kind. Each case gives the canvas its
 * own coordinate size and then adds paths in order, so later paths paint over earlier ones. Parts
 * filled with the fixed frozen brushes keep their colour. The ink parts take their fill from a
 * resource key, so they follow changes to that resource.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace WelmeTor.Controls;

/// <summary>
/// A vendor's own mark, drawn from path geometry on a canvas that the
/// Viewbox scales uniformly.
/// </summary>
public sealed class VendorLogo : Viewbox
{
    /// <summary>GSPro's blue, #007FF2. Frozen for cross-thread reads.</summary>
    private static readonly Brush GsproBlue = Frozen(0x00, 0x7F, 0xF2);

    /// <summary>#F7F7F7 on <see cref="GsproBlue"/> — the "PRO" wordmark's ink.</summary>
    private static readonly Brush GsproOnBlue = Frozen(0xF7, 0xF7, 0xF7);

    /// <summary>Jallelia's gold, #FFDA00.</summary>
    private static readonly Brush JalleliaYellow = Frozen(0xFF, 0xDA, 0x00);

    /// <summary>
    /// The constructor draws with whatever default value _kind holds, before any setter can run.
    /// </summary>
    private VendorLogoKind _kind;
    private readonly Canvas _canvas = new();

    /// <summary>
    /// If no resource with this key can be found, the ink paths keep a null fill and are not
    /// painted.
    /// </summary>
    private string _inkKey = "ControlFg";

    public VendorLogo()
    {
        // Uniform keeps the aspect ratio given by the canvas's Width and Height. The Viewbox
        // measures the canvas by those values, so they set how the paths are framed.
        Stretch = Stretch.Uniform;
        Child = _canvas;
        Draw();
    }

    public VendorLogoKind Kind
    {
        get => _kind;
        // Every set redraws and parses all path strings again, even when the value has not
        // changed.
        set { _kind = value; Draw(); }
    }

    /// <summary>The resource key of the brush that fills the ink parts of the
    /// logo; resolved as a resource reference, not as a fixed brush.</summary>
    public string InkKey
    {
        get => _inkKey;
        // A redraw is needed because the resource reference is attached to each path only at the
        // moment it is drawn.
        set { _inkKey = value; Draw(); }
    }

    private void Draw()
    {
        // Clearing first keeps a redraw from stacking the new paths on top of the old ones.
        _canvas.Children.Clear();
        switch (_kind)
        {
            case VendorLogoKind.Gspro:
                _canvas.Width = 524;
                _canvas.Height = 96.5;
                Ink(VendorLogoPaths.GsproLetters);
                // The pill is added after the letters and the wordmark after the pill, so the
                // wordmark paints on top of the pill.
                Fill(VendorLogoPaths.GsproPill, GsproBlue);
                Fill(VendorLogoPaths.GsproPro, GsproOnBlue);
                break;

            case VendorLogoKind.Jallelia:
            {
                _canvas.Width = 141.67;
                _canvas.Height = 36.8;
                // The fixed-colour mark is drawn first and the ink letters after it, on a canvas
                // whose width leaves room for both.
                foreach (var data in VendorLogoPaths.JalleliaMark)
                    Fill(data, JalleliaYellow);
                foreach (var data in VendorLogoPaths.JalleliaLetters)
                    Ink(data);
                break;
            }

            // Any other kind, including values outside the named members, draws only the mark. The
            // canvas keeps the 36.8 height but narrows from 141.67 to 25.3 wide, so the mark alone
            // fills the box.
            default:
            {
                _canvas.Width = 25.3;
                _canvas.Height = 36.8;
                foreach (var data in VendorLogoPaths.JalleliaMark)
                    Fill(data, JalleliaYellow);
                break;
            }
        }
    }

    private void Fill(string data, Brush brush)
    {
        // Geometry.Parse reads the path mini-language; a malformed string would throw here, at
        // draw time.
        _canvas.Children.Add(new Path { Data = Geometry.Parse(data), Fill = brush });
    }

    private void Ink(string data)
    {
        var path = new Path { Data = Geometry.Parse(data) };
        // The fill is linked by key instead of set once, so a later change to the resource
        // repaints these paths.
        path.SetResourceReference(Shape.FillProperty, _inkKey);
        _canvas.Children.Add(path);
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        // Color.FromRgb gives full opacity. Freezing the brush makes it read-only, so one instance
        // can be shared by every logo.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}

/// <summary>Path data for the vendor logos.</summary>
internal static class VendorLogoPaths
{
    /// <summary>The GSPro letters, the pill (filled #007FF2) and the "PRO" wordmark.</summary>
    public const string GsproLetters = "F1 M85.047 84H27.767C25.09 84 1 83.425 1 51.505V44.395C1 13.132 24.26 12 27.671 12H85.14C97.058 12 110.289 21.286 111.002 38.125H81.115C79.252 33.084 74.349 31.625 72.105 31.625H41.337C31.328 31.625 30.25 40.298 30.25 47.538C30.25 54.212 30.497 64.375 41.713 64.375H71.696C78.408 64.375 81.513 58.484 81.446 56.125H56V43.125H111.25V54.803C111.25 75.499 96.392 84 85.047 84ZM191.962 84H140.575C129.749 84 117.152 76.345 114.974 61.125H143.779C144.815 63.606 148.079 66.625 152.631 66.625H180.839C183.226 66.625 188 65.976 188 60.965C188 55.777 181.647 55.5 180.941 55.5H139.977C128.627 55.5 114.375 51.32 114.375 33.234C114.375 19.711 122.275 12 139.984 12H190.174C203.761 12 214.779 22.51 215.913 34.875H187.328C184.019 29.392 180.486 29.25 177.007 29.25H151.597C143.875 29.25 143.25 33.382 143.25 34.746C143.25 39.766 148.391 40.375 150.445 40.375H190.875C206.98 40.375 217 47.903 217 62.762C217 79.442 204.387 84 191.962 84Z";
    public const string GsproPill = "F1 M265.277 0.375H488.181A34.78 34.78 0 0 1 522.595 30.119A125.886 125.886 0 0 1 522.595 66.573A34.78 34.78 0 0 1 488.181 96.317H265.277A34.78 34.78 0 0 1 230.863 66.573A125.886 125.886 0 0 1 230.863 30.119A34.78 34.78 0 0 1 265.277 0.375Z";
    /// <summary>
    /// This string starts with F0, the even-odd fill rule, so shapes inside other shapes cut holes.
    /// The other strings start with F1, the nonzero rule.
    /// </summary>
    public const string GsproPro = "F0 M286.255 73H266.875V23.625H318.411C326.958 23.625 336.125 30.356 336.125 42.555C336.125 53.347 327.443 60.875 318.442 60.875H286.255V73ZM317.25 42.756C317.25 39.261 314.717 37 312.023 37H286.255V48.375H310.78C316.663 48.375 317.25 43.891 317.25 42.756ZM411.54 73H390.073L380.753 60.875H360.5V73H341.125V23.625H391.735C399.377 23.625 409.375 29.807 409.375 42.453C409.375 46.251 408.227 53.852 399.876 58.826L411.54 73ZM390.875 42.813C390.875 38.136 386.87 37 386.183 37H362.5V48.375H385.12C389.915 48.375 390.875 44.27 390.875 42.813ZM472.964 73H432.589C430.793 73 414.625 72.311 414.625 50.876V45.512C414.625 24.991 430.116 23.625 432.098 23.625H473.015C474.801 23.625 490.875 24.43 490.875 45.828V51.473C490.875 72.04 474.755 73 472.964 73ZM472.875 49.889V47.735C472.875 43.535 472.453 37 465.194 37H444.364C438.642 37 436.125 40.09 436.125 48.502C436.125 58.128 440.157 59.625 444.301 59.625H465.642C467.259 59.625 472.875 58.987 472.875 49.889Z";

    /// <summary>The Jallelia mark — two separate shapes, drawn in gold.</summary>
    public static readonly string[] JalleliaMark =
    [
        "F1 m20.22.89v23.05c0 1.08-.07 2.2-.46 3.11s-.94 1.72-1.65 2.43-1.53 1.27-2.46 1.67-1.92.6-2.97.6-2.03-.2-2.94-.6-1.72-.96-2.43-1.67-1.27-1.52-1.67-2.43-.6-1.91-.6-2.99l.02-20.5-5.04.89-.02 17.51c0 5.08 1.21 8.82 3.61 11.23s5.41 3.61 9.02 3.61 6.62-1.2 9.02-3.61c2.4-2.4 3.61-6.14 3.61-11.23v-21.96z",
        "F1 m10.11 2.67v20.99c0 1.04.24 1.8.72 2.3.48.49 1.09.74 1.81.74s1.32-.25 1.81-.74c.48-.49.72-1.26.72-2.3v-21.88s-5.06.89-5.06.89z",
    ];

    /// <summary>The Jallelia wordmark's letter outlines, drawn in the ink brush.</summary>
    public static readonly string[] JalleliaLetters =
    [
        "F1 m46.6 5.24v20.4c0 .86-.16 1.66-.46 2.39-.31.73-.74 1.37-1.31 1.94s-1.22 1.01-1.96 1.33-1.53.48-2.37.48-1.62-.16-2.35-.48-1.37-.76-1.94-1.33-1.01-1.21-1.33-1.94-.48-1.52-.48-2.39v-20.4h3.77v20.03c0 .94.22 1.63.67 2.07.44.44 1 .67 1.66.67s1.22-.22 1.66-.67c.44-.44.66-1.13.66-2.07v-20.03h3.77z",
        "F1 m50.74 31.56v-26.32h3.63l5.69 15.86h.07v-15.86h3.77v26.32h-3.55l-5.76-15.82h-.08v15.82z",
        "F1 m68.2 31.56v-26.32h11.23v3.55h-7.46v7.72h6.5v3.55h-6.5v7.73h7.46v3.77z",
        "F1 m82.86 31.56v-26.32h11.24v3.55h-7.47v7.72h6.5v3.55h-6.5v7.73h7.47v3.77z",
        "F1 m112.82 11.45c0-1.06.18-2 .55-2.81s.86-1.49 1.48-2.03c.59-.52 1.26-.91 2.01-1.18s1.51-.41 2.27-.41 1.52.14 2.27.41 1.43.66 2.05 1.18c.59.54 1.07 1.22 1.44 2.03s.55 1.75.55 2.81v13.9c0 1.11-.18 2.06-.55 2.85s-.85 1.44-1.44 1.96c-.62.54-1.3.95-2.05 1.22s-1.51.41-2.27.41-1.52-.14-2.27-.41-1.42-.68-2.01-1.22c-.62-.52-1.11-1.17-1.48-1.96s-.55-1.74-.55-2.85zm3.77 13.9c0 .91.25 1.58.76 2.01.5.43 1.1.65 1.79.65s1.29-.22 1.79-.65c.51-.43.76-1.1.76-2.01v-13.9c0-.91-.25-1.58-.76-2.01s-1.1-.65-1.79-.65-1.29.22-1.79.65c-.51.43-.76 1.1-.76 2.01z",
        "F1 m139.39 18.89c.69-.55 1.22-1.2 1.56-1.96.48-1.08.72-2.4.72-3.96 0-5.15-2.22-7.72-6.65-7.72h-6.06v26.32h3.77v-11.4h2.33c.67 0 1.22.23 1.66.67s.67 1.13.67 2.07v8.66h3.77v-8.4c0-.86-.16-1.66-.48-2.38-.31-.7-.74-1.33-1.28-1.88m-6.68-10.12h1.96c1.31 0 2.19.48 2.66 1.16.22.37.37.81.44 1.31.07.51.11.7.11 1.37s-.04 1.02-.11 1.52c-.08.51-.21.93-.41 1.27-.22.35-.53.61-.92.8-.39.18-.92.28-1.59.28h-2.14v-7.72z",
        "F1 m111.55 5.24h-3.99l-6.32 11.94v-11.94h-3.77v26.32h3.77v-11.94l6.32 11.94h3.99l-6.97-13.16z"
    ];
}
