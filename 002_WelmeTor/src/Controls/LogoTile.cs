using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>A logo's area, its caption, and a line under them. The
/// logo area keeps a steady height — one logo or a pair of them —
/// and the caption and line sit together in the same place whether
/// or not there is anything to say, so a row of tiles reads as one
/// design. Pressing the tile raises <see cref="Tapped"/> for its app
/// mode.</summary>
public sealed class LogoTile : Border
{
    /// <summary>Each tile's width, so the row below can be centred on
    /// it.</summary>
    public const double TileWidth = 420;

    private const double LogoHeight = 60;
    // Two logos side by side, each at this height — together they
    // stand no taller than one full logo, inside the same area.
    private const double PairedLogoHeight = 40;
    private const double LogoAreaHeight = 108;

    private readonly Grid _logoArea = new() { Height = LogoAreaHeight };
    private readonly TextBlock _title = new()
    {
        TextAlignment = System.Windows.TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock _description = new()
    {
        TextAlignment = System.Windows.TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 52,
    };
    private readonly TextBlock _status = new()
    {
        TextAlignment = System.Windows.TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
    // Three dots beside the status that brighten in turn while the
    // mode starts; hidden otherwise.
    private readonly StackPanel _dots = new()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };
    private bool _dotsRunning;
    private StackPanel? _statusRow;
    private readonly Border _badge = new()
    {
        Height = BadgeHeight,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        BorderThickness = new Thickness(1),
        Visibility = Visibility.Hidden,
    };
    private readonly TextBlock _badgeText = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        FontWeight = FontWeights.SemiBold,
    };
    private readonly TextBlock _note = new()
    {
        TextAlignment = System.Windows.TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = NoteHeight,
    };
    // The note's minimum height, fixed so every tile's row stays level.
    private const double NoteHeight = 22;
    // The status area's minimum height, so the tile's height stays
    // steady whatever the status shows.
    private const double LineHeight = 44;
    private readonly Grid _statusArea = new() { MinHeight = LineHeight };
    // The badge's fixed height; the badge is hidden rather than
    // collapsed when there is none, so the tile keeps its layout.
    private const double BadgeHeight = 38;
    private AppModeTile? _shown;

    public event Action<AppModeTile>? Tapped;

    public LogoTile()
    {
        SetResourceReference(StyleProperty, "TouchTile");
        Width = TileWidth;
        VerticalAlignment = VerticalAlignment.Center;
        Cursor = System.Windows.Input.Cursors.Hand;

        _title.SetResourceReference(TextBlock.StyleProperty, "TouchRadioHead");
        _status.SetResourceReference(TextBlock.StyleProperty, "TouchRadioSub");
        _title.SetResourceReference(TextBlock.FontSizeProperty, "BayHeadingFontSize");
        _description.SetResourceReference(TextBlock.FontSizeProperty, "BayBodyFontSize");
        _description.SetResourceReference(TextBlock.ForegroundProperty, "TouchMessageFg");
        _description.Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.Close);
        _status.SetResourceReference(TextBlock.FontSizeProperty, "BayDetailFontSize");
        _badgeText.SetResourceReference(TextBlock.FontSizeProperty, "BayChipFontSize");
        _badge.SetResourceReference(Border.CornerRadiusProperty, "BayRadiusPillSmall");
        _badge.SetResourceReference(Border.PaddingProperty, "BayChipSmallPadding");
        _badge.Child = _badgeText;
        _note.SetResourceReference(TextBlock.FontSizeProperty, "BayDetailFontSize");
        _note.SetResourceReference(TextBlock.ForegroundProperty, "TouchSubFg");
        var stack = new StackPanel();
        stack.Children.Add(_badge);
        stack.Children.Add(_logoArea);
        stack.Children.Add(_title);
        stack.Children.Add(_description);
        stack.Children.Add(_note);
        // Three dots that brighten in turn beside the status while the
        // mode starts; hidden until there is something to show.
        var dot = BaySpace.Size(BayStep.Gap);
        for (var i = 0; i < 3; i++)
        {
            Ellipse e = new Ellipse { Width = dot, Height = dot };
            e.SetResourceReference(Ellipse.FillProperty, "AccentBg");
            e.Opacity = DotDim;
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = BaySpace.Of(i == 0 ? BayStep.Hair : BayStep.Micro, BayStep.None, BayStep.None, BayStep.None);
            _dots.Children.Add(e);
        }
        _statusRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _statusRow.Children.Add(_status);
        _statusRow.Children.Add(_dots);
        _status.Margin = BaySpace.Of(BayStep.None);
        _statusArea.Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None);
        _statusArea.Children.Add(_statusRow);
        stack.Children.Add(_statusArea);
        Child = stack;
        Unloaded += (_, _) => RunDots(false);
        MouseLeftButtonUp += (_, _) =>
        {
            if (_shown is { Enabled: true })
            {
                Tapped?.Invoke(_shown);
            }
        };
    }

    public void Render(AppModeTile tile)
    {
        // The logo is rebuilt only when the tile's apps change.
        if (_shown is null || !_shown.Mode.SameApps(tile.Mode))
        {
            _logoArea.Children.Clear();
            _logoArea.Children.Add(LogoOf(tile));
        }
        _shown = tile;
        _title.Text = tile.Title;
        _description.Text = tile.Description;
        _note.Text = tile.Note;
        _note.Visibility = tile.Starting ? Visibility.Collapsed : Visibility.Visible;
        _statusArea.MinHeight = tile.Starting ? LineHeight * 1.5 : LineHeight;
        if (_statusRow is not null)
        {
            _statusRow.VerticalAlignment = tile.Starting ? VerticalAlignment.Center : VerticalAlignment.Top;
        }
        // The recommended tile gets a larger padding of its own.
        if (tile.Badge == AppModeBadge.Recommended)
        {
            var inset = BaySpace.Size(BayStep.Pad);
            Padding = new Thickness(inset, 2 * inset, inset, 2 * inset);
        }
        else
        {
            ClearValue(PaddingProperty);
        }
        _badge.Visibility = tile.Badge == AppModeBadge.None ? Visibility.Hidden : Visibility.Visible;
        _badgeText.Text = tile.Badge switch
        {
            AppModeBadge.Recommended => "Recommended",
            AppModeBadge.Advanced => "Advanced",
            _ => "",
        };
        if (tile.Badge == AppModeBadge.Recommended)
        {
            _badge.SetResourceReference(Border.BackgroundProperty, "AccentBg");
            _badge.SetResourceReference(Border.BorderBrushProperty, "AccentBg");
            _badgeText.SetResourceReference(TextBlock.ForegroundProperty, "ControlFg");
        }
        else
        {
            _badge.Background = System.Windows.Media.Brushes.Transparent;
            _badge.SetResourceReference(Border.BorderBrushProperty, "TouchSubFg");
            _badgeText.SetResourceReference(TextBlock.ForegroundProperty, "TouchMessageFg");
        }
        _status.Text = tile.Starting && tile.Status == "Starting…" ? "Starting" : tile.Status;
        _status.SetResourceReference(TextBlock.StyleProperty,
            tile.Starting ? "TouchRadioHead" : "TouchRadioSub");
        _status.SetResourceReference(TextBlock.FontSizeProperty,
            tile.Starting ? "BayHeadingFontSize" : "BayDetailFontSize");
        RunDots(tile.Starting);
        AutomationProperties.SetName(this, tile.Title);
        // Like a chosen radio: the tile in force has an accent border,
        // the others carry their row's border.
        SetResourceReference(BorderBrushProperty,
            tile.InForce ? "AccentBg" : "TouchRowBorder");
        SetResourceReference(BackgroundProperty,
            tile.InForce ? "TouchRowChosenBg" : "TouchRowBg");
        Opacity = tile.Enabled || tile.Status.Length > 0 ? 1 : 0.45;
        Cursor = tile.Enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
    }

    // Starts or stops the dots' staggered pulse; stopping clears the
    // animations and hides the dots.
    private void RunDots(bool on)
    {
        if (on == _dotsRunning)
        {
            return;
        }
        _dotsRunning = on;
        _dots.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        for (var i = 0; i < _dots.Children.Count; i++)
        {
            UIElement dot = _dots.Children[i];
            if (!on)
            {
                dot.BeginAnimation(OpacityProperty, null);
                continue;
            }
            // Each dot brightens over one beat, dims over the next, and
            // rests dim until its cycle repeats.
            DoubleAnimationUsingKeyFrames wash = new()
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = DotBeat * i,
            };
            wash.KeyFrames.Add(new LinearDoubleKeyFrame(
                DotDim, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            wash.KeyFrames.Add(new LinearDoubleKeyFrame(
                1, KeyTime.FromTimeSpan(DotBeat)));
            wash.KeyFrames.Add(new LinearDoubleKeyFrame(
                DotDim, KeyTime.FromTimeSpan(DotBeat * 2)));
            wash.KeyFrames.Add(new LinearDoubleKeyFrame(
                DotDim, KeyTime.FromTimeSpan(DotBeat * 5)));
            dot.BeginAnimation(OpacityProperty, wash);
        }
    }

    // One beat of the dots' pulse.
    private static readonly TimeSpan DotBeat = TimeSpan.FromMilliseconds(260);
    private const double DotDim = 0.25;

    // A word set beside the logos in the popup title style.
    private static TextBlock Word(string text, BayStep left)
    {
        TextBlock word = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        word.SetResourceReference(TextBlock.StyleProperty, "TouchPopupTitle");
        word.Margin = BaySpace.Of(left, BayStep.None, BayStep.None, BayStep.None);
        return word;
    }

    // A tile's logos: GSPro alone, Jallelia with its model word if any,
    // or the two joined by a small "+".
    private static UIElement LogoOf(AppModeTile tile)
    {
        StackPanel logo = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        switch (tile.Logo)
        {
            case AppModeLogo.Gspro:
                logo.Children.Add(new VendorLogo
                {
                    Kind = VendorLogoKind.Gspro,
                    Height = LogoHeight,
                });
                break;
            case AppModeLogo.JalleliaWithGspro:
                logo.Children.Add(new VendorLogo
                {
                    Kind = VendorLogoKind.Gspro,
                    Height = PairedLogoHeight,
                });
                logo.Children.Add(Word("+", BayStep.Section));
                logo.Children.Add(new VendorLogo
                {
                    Kind = VendorLogoKind.JalleliaMark,
                    Height = PairedLogoHeight,
                    Margin = BaySpace.Of(BayStep.Gap, BayStep.None, BayStep.None, BayStep.None),
                });
                logo.Children.Add(Word(tile.Tag ?? "",
                    BayStep.Close));
                break;
            case AppModeLogo.Jallelia:
                if (tile.Tag is { Length: > 0 } sayModel)
                {
                    logo.Children.Add(new VendorLogo
                    {
                        Kind = VendorLogoKind.JalleliaMark,
                        Height = LogoHeight,
                    });
                    logo.Children.Add(Word(sayModel, BayStep.Gap));
                }
                else
                {
                    logo.Children.Add(new VendorLogo
                    {
                        Kind = VendorLogoKind.Jallelia,
                        Height = LogoHeight,
                    });
                }
                break;
        }
        return logo;
    }
}
