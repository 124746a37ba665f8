/*
 * Builds the scorecard, strokes-received, stats and status tables from a ScorecardViewModel,
 * creating each Grid's columns, rows and cells in code. The control subscribes to whichever view
 * model is its DataContext. A ScorecardVersion change rebuilds all four tables, and a DarkTheme
 * change swaps _palette and then rebuilds. ZoomScorecard, viewport width changes and the two zoom
 * dependency properties re-run UpdateZoom, which scales the content to fit the scroller. Brushes
 * are copied into cells when they are built, so changing the palette is only visible after a
 * rebuild.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// Live-scoring scorecard + strokes + stats + status panels.
///
/// Tables are BUILT IN CODE: a VM scorecard snapshot rebuilds each panel's
/// Grid as a handful of synchronous property assignments. The panel is a
/// consumer of the VM: all domain semantics (strokes, symbols, VsPar, headings)
/// live in <see cref="ScorecardViewModel"/>, and this control is styling and
/// layout only.
///
/// The number of player rows follows <see cref="ScorecardViewModel.ScorecardRows"/>;
/// the column *layout* is fixed.
///
/// Header and colour ramps follow <see cref="ScorecardViewModel.DarkTheme"/>
/// via <see cref="_palette"/> — swapped and the whole panel rebuilt when the
/// theme flips.
/// </summary>
public partial class ScorecardControl : UserControl
{
    // ---- visual constants ----
    private const double FontNormal = 18, FontSmall = 15;
    /// <summary>
    /// Column widths, cell minimum sizes, shape sizes and the pip margin are multiplied by S; the
    /// font sizes above are not.
    /// </summary>
    private const double S = 1.565217391304348;                  // scale factor for widths, paddings and shapes
    /// <summary>
    /// Cell padding in TextBlock units, passed straight into CreateTextBlock without further
    /// scaling.
    /// </summary>
    private const double RowPadV = 6.260869565217392, RowPadH = 7.826086956521739;
    /// <summary>
    /// The header, width and value arrays of each table are matched by index: StrokeHeaders,
    /// StrokeWidths and the row values in BuildStrokesTable all have 6 entries, so changing one
    /// means changing the others.
    /// </summary>
    private static readonly string[] StrokeHeaders = { "Player", "Index", "Tee", "Allowance", "Strokes", "Full 18" };
    private static readonly double[] StrokeWidths = { 100, 87, 87, 160, 87, 87 };
    /// <summary>
    /// Ten stats columns; BuildStatsTable builds exactly ten values per row in this order.
    /// </summary>
    private static readonly string[] StatsHeaders = { "Player", "HIO", "Albatross", "Eagle", "Birdie", "Bogey", "Dbl Bogey", "Putts", "Fairway", "GIR" };
    private static readonly double[] StatsWidths = { 100, 87, 87, 87, 87, 87, 87, 87, 87, 84 };
    /// <summary>
    /// StatusHeaders, StatusWidths and StatusPropertyNames line up one-to-one, and each name is
    /// used as a binding path on a status row object.
    /// </summary>
    private static readonly string[] StatusHeaders = { "Player", "State", "Surface", "To Pin", "Stroke", "Last Shot" };
    private static readonly double[] StatusWidths = { 100, 156, 156, 156, 156, 156 };
    /// <summary>
    /// These strings must match property names on the status row type, because a binding path that
    /// matches no property just leaves the cell empty.
    /// </summary>
    private static readonly string[] StatusPropertyNames = { "Name", "State", "Surface", "ToPin", "Stroke", "LastShot" };

    // Scorecard column layout: name, front nine, OUT, back nine, IN, TOT, +/−.
    private const int ScName = 0, ScFront = 1, ScOut = 10, ScBack = 11, ScIn = 20, ScTot = 21, ScVsPar = 22, ScCols = 23;
    /// <summary>
    /// Unscaled widths; Col multiplies them by S, so a hole cell is 34 × S ≈ 53.2
    /// device-independent units wide.
    /// </summary>
    private const double ScNameW = 100, ScCellW = 34, ScSumW = 42;

    // Palette-driven colours: they follow DarkTheme,
    // and swapping scheme must rebuild the panel.
    private ScorecardPalette _palette = ScorecardPalette.Dark;
    /// <summary>
    /// Each accessor reads the current _palette on every call, so cells built after ApplyTheme pick
    /// up the new scheme while cells already built keep their old brushes.
    /// </summary>
    private Brush HeaderBg => _palette.HeaderBg;
    private Brush HeaderDivider => _palette.HeaderDivider;
    private Brush HeaderFg => _palette.HeaderFg;
    private Brush ParBg => _palette.ParBg;
    private Brush SummaryBg => _palette.SummaryBg;
    private Brush PlayerBg => _palette.PlayerBg;
    private Brush MulliganBg => _palette.MulliganBg;
    private Brush RowBg => _palette.RowBg;
    private Brush AltRowBg => _palette.AltRowBg;
    private Brush GridLineLight => _palette.GridLineLight;
    private Brush TextDark => _palette.TextDark;
    private Brush TextDim => _palette.TextDim;

    /// <summary>
    /// Score-symbol outline colours, also used for the +/− column text and for the numbers inside
    /// symbol cells.
    /// </summary>
    private Brush EagleStroke => _palette.EagleStroke;
    private Brush BirdieStroke => _palette.BirdieStroke;
    private Brush BogeyStroke => _palette.BogeyStroke;
    private Brush DblBogeyStroke => _palette.DblBogeyStroke;

    private Brush MulliganFg => _palette.MulliganFg;

    /// <summary>
    /// Colours handed to StrokePip.Build for the handicap-stroke marker in a score cell.
    /// </summary>
    private Brush StrokePipFg => _palette.StrokePipFg;
    private Brush StrokeGiveBackFg => _palette.StrokeGiveBackFg;

    // Default width = the scorecard grid's column widths
    // (name col + 18 hole cols + 4 sum cols) × the scale factor S,
    // plus a small margin for the outline.
    private static readonly double DefaultContentWidth = (ScNameW + 18 * ScCellW + 4 * ScSumW) * S + 8;

    /// <summary>
    /// Width the scorecard grid content is laid out at, before zoom. Auto-fit
    /// scales by (viewport − ZoomPadding) / ContentWidth. ≤ 0 falls back to the
    /// default width.
    /// </summary>
    public double ContentWidth
    {
        // Boxed double stored in the dependency property; the default of 0 means
        // EffectiveContentWidth uses DefaultContentWidth.
        get => (double)GetValue(ContentWidthProperty);
        set => SetValue(ContentWidthProperty, value);
    }

    /// <summary>
    /// The change callback re-runs UpdateZoom, so setting this from XAML or code refits right away;
    /// before a view model is attached, UpdateZoom returns without doing anything.
    /// </summary>
    public static readonly DependencyProperty ContentWidthProperty =
        DependencyProperty.Register(nameof(ContentWidth), typeof(double), typeof(ScorecardControl),
            new PropertyMetadata(0d, (d, _) => ((ScorecardControl)d).UpdateZoom()));

    /// <summary>
    /// Right-edge padding budget for zoom. The vertical scrollbar is added to
    /// this separately (it is viewport machinery, not design padding). 0 = no budget.
    /// </summary>
    public double ZoomPadding
    {
        get => (double)GetValue(ZoomPaddingProperty);
        set => SetValue(ZoomPaddingProperty, value);
    }

    /// <summary>
    /// Same callback pattern as ContentWidthProperty: any change refits the zoom.
    /// </summary>
    public static readonly DependencyProperty ZoomPaddingProperty =
        DependencyProperty.Register(nameof(ZoomPadding), typeof(double), typeof(ScorecardControl),
            new PropertyMetadata(0d, (d, _) => ((ScorecardControl)d).UpdateZoom()));

    /// <summary>
    /// Divisor for the auto-fit scale; a ContentWidth of 0 or below selects the computed default.
    /// </summary>
    private double EffectiveContentWidth => ContentWidth > 0 ? ContentWidth : DefaultContentWidth;

    public ScorecardControl()
    {
        InitializeComponent();

        // Rebuild synchronously whenever the DataContext changes.
        DataContextChanged += OnDataContextChanged;

        // Auto-fit zoom: recomputed when the viewport width changes.
        ScorecardScroller.SizeChanged += OnScrollerSizeChanged;
    }

    /// <summary>
    /// Unhooking the old view model first stops it from rebuilding this control after it has been
    /// replaced. A DataContext that is not a ScorecardViewModel leaves the tables as they were last
    /// built.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ScorecardViewModel oldVm)
            oldVm.PropertyChanged -= OnVmPropertyChanged;
        if (e.NewValue is ScorecardViewModel vm)
        {
            vm.PropertyChanged += OnVmPropertyChanged;
            // The theme must be applied before Rebuild because every cell copies its brushes from
            // _palette while it is being built.
            ApplyTheme(vm);
            Rebuild(vm);
        }
    }

    /// <summary>
    /// The three checks are independent, so a single notification can trigger at most one of them.
    /// Only ScorecardVersion and DarkTheme cause a full rebuild; other property names are ignored,
    /// apart from ZoomScorecard, which only refits.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ScorecardViewModel.ScorecardVersion) &&
            DataContext is ScorecardViewModel vm)
            Rebuild(vm);
        if (e.PropertyName == nameof(ScorecardViewModel.ZoomScorecard))
            UpdateZoom();
        if (e.PropertyName == nameof(ScorecardViewModel.DarkTheme) &&
            DataContext is ScorecardViewModel themed)
        {
            // A theme flip needs a full rebuild as well as ApplyTheme, since existing cells hold
            // the brushes of the previous palette.
            ApplyTheme(themed);
            Rebuild(themed);
        }
    }

    /// <summary>
    /// Besides swapping the palette, this sets the control's inherited Foreground and replaces the
    /// ScDimFg entry in this control's resource dictionary on every call.
    /// </summary>
    private void ApplyTheme(ScorecardViewModel vm)
    {
        _palette = vm.DarkTheme ? ScorecardPalette.Dark : ScorecardPalette.Light;
        Foreground = _palette.SettingsFg;
        Resources["ScDimFg"] = _palette.SettingsDimFg;
    }

    private void OnScrollerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) UpdateZoom();
    }

    /// <summary>
    /// Worked example with zoom on: an ActualWidth of 1200, a ZoomPadding of 20 and a 17-unit
    /// scrollbar give available = 1163; with ContentWidth 0 the scale is 1163 / 1385.4 ≈ 0.84 on
    /// both axes.
    /// </summary>
    private void UpdateZoom()
    {
        if (DataContext is not ScorecardViewModel vm) return;

        // Auto-fit: scale so the full grid width fits the scroller's viewport
        // minus the padding budget (ZoomPadding) and the vertical scrollbar,
        // which viewport width includes and content width doesn't.
        if (vm.ZoomScorecard && ScorecardScroller.ActualWidth > 0)
        {
            // The vertical scrollbar width is subtracted even when no vertical scrollbar is
            // showing.
            double available = ScorecardScroller.ActualWidth
                - ZoomPadding - SystemParameters.VerticalScrollBarWidth;
            // When available is 0 or less the transform keeps its previous scale, but horizontal
            // scrolling is still disabled below.
            if (available > 0)
            {
                double scale = available / EffectiveContentWidth;
                ZoomTransform.ScaleX = scale;
                ZoomTransform.ScaleY = scale;
            }
            // Auto-fit scaling means horizontal scrolling is never needed.
            ScorecardScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return;
        }
        // With zoom off, the content is shown at 1:1 and the user scrolls horizontally if it is
        // wider than the viewport.
        ZoomTransform.ScaleX = 1.0;
        ZoomTransform.ScaleY = 1.0;
        ScorecardScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
    }

    // ------------------------------------------------------------------------

    private void Rebuild(ScorecardViewModel vm)
    {
        // Each Build method clears its own grid first, so calling Rebuild repeatedly replaces
        // content instead of adding to it. UpdateZoom runs last so the fit uses the freshly built
        // state.
        BuildScorecardTable(vm);
        BuildStrokesTable(vm);
        BuildStatsTable(vm);
        BuildStatusTable(vm);
        UpdateZoom();
    }

    /// <summary>
    /// 23-column scorecard: Name | F1..F9 | OUT | B1..B9 | IN | TOT | ±.
    /// Grid rows: 0 header, then one row per scorecard row.
    /// </summary>
    private void BuildScorecardTable(ScorecardViewModel vm)
    {
        var grid = ScorecardGrid;
        // The grid is cleared before the empty check, so a view model with no rows leaves an empty
        // scorecard rather than stale cells.
        ClearGrid(grid);
        var rows = vm.ScorecardRows;
        if (rows.Count == 0) return;

        // Columns are added in the order listed by the Sc* constants: name at 0, holes 1–9 at
        // 1..9, OUT at 10, holes 10–18 at 11..19, then IN, TOT and +/− at 20..22.
        grid.ColumnDefinitions.Add(Col(ScNameW));
        for (int c = 0; c < 9; c++) grid.ColumnDefinitions.Add(Col(ScCellW));
        grid.ColumnDefinitions.Add(Col(ScSumW));
        for (int c = 0; c < 9; c++) grid.ColumnDefinitions.Add(Col(ScCellW));
        grid.ColumnDefinitions.Add(Col(ScSumW));
        grid.ColumnDefinitions.Add(Col(ScSumW));
        grid.ColumnDefinitions.Add(Col(ScSumW));

        // Row 0 is the header; scorecard row i goes in grid row i + 1.
        int rowCount = 1 + rows.Count;
        for (int r = 0; r < rowCount; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        int gr = 0;
        Cell(grid, gr, 0, "HOLE", HeaderBg, HeaderFg, bold: true, fontSize: FontNormal, borderBrush: HeaderDivider);
        for (int c = 0; c < 9; c++)
            Cell(grid, gr, 1 + c, (c + 1).ToString(), HeaderBg, HeaderFg, bold: true, fontSize: FontNormal, borderBrush: HeaderDivider);
        Cell(grid, gr, ScOut, "OUT", HeaderBg, HeaderFg, bold: true, fontSize: FontNormal, borderBrush: HeaderDivider);
        for (int c = 0; c < 9; c++)
            Cell(grid, gr, ScBack + c, (c + 10).ToString(), HeaderBg, HeaderFg, bold: true, fontSize: FontNormal, borderBrush: HeaderDivider);
        Cell(grid, gr, ScIn, "IN", HeaderBg, HeaderFg, bold: true, fontSize: FontNormal, borderBrush: HeaderDivider);
        Cell(grid, gr, ScTot, "TOT", HeaderBg, HeaderFg, bold: true, fontSize: FontNormal, borderBrush: HeaderDivider);
        Cell(grid, gr, ScVsPar, "+/−", HeaderBg, HeaderFg, bold: true, fontSize: FontNormal, borderBrush: HeaderDivider);
        gr++;

        foreach (var row in rows)
        {
            // A header row is drawn as the par row. Mulligan rows get their own background, italic
            // text and a non-bold name, and both kinds skip ScoreCell symbols.
            bool isPar = row.IsHeader, isMull = row.IsMulliganRow;
            Brush rowBg = isPar ? ParBg : isMull ? MulliganBg : PlayerBg;
            Brush nameFg = isPar ? TextDim : isMull ? MulliganFg : TextDark;
            FontStyle? nameStyle = isMull ? FontStyles.Italic : FontStyles.Normal;

            Cell(grid, gr, ScName, row.Name, rowBg, nameFg, bold: !isMull, fontStyle: nameStyle, fontSize: FontNormal,
                align: HorizontalAlignment.Left);

            for (int f = 0; f < 18; f++)
            {
                // Maps hole index f to a grid column, skipping OUT: f = 8 goes to column 9, and f
                // = 9 goes to column 11, not 10.
                int col = f < 9 ? 1 + f : ScBack + (f - 9);
                // Rows with fewer than 18 cells are padded with empty cells, so every grid
                // position still gets a background and grid lines.
                if (f < row.Cells.Count)
                {
                    var cell = row.Cells[f];
                    if (isPar || isMull)
                    {
                        // In a mulligan row, only cells flagged IsMulligan get the mulligan
                        // colour; the others use the normal text colour.
                        Brush fg = isMull && cell.IsMulligan ? MulliganFg : (isPar ? TextDim : TextDark);
                        Cell(grid, gr, col, cell.Display, rowBg, fg, bold: false, fontStyle: nameStyle, fontSize: FontNormal);
                    }
                    else
                    {
                        ScoreCell(grid, gr, col, cell, rowBg);
                    }
                }
                else
                {
                    Cell(grid, gr, col, "", rowBg, TextDim, bold: false, fontSize: FontNormal);
                }
            }

            // Player rows use SummaryBg for OUT, IN, TOT and +/−, which sets the totals apart; par
            // and mulligan rows keep their row colour.
            Brush sumBg = isPar ? ParBg : isMull ? MulliganBg : SummaryBg;
            Cell(grid, gr, ScOut, row.Out, sumBg, TextDark, bold: true, fontSize: FontNormal);
            Cell(grid, gr, ScIn, row.In, sumBg, TextDark, bold: true, fontSize: FontNormal);
            Cell(grid, gr, ScTot, row.Tot, sumBg, TextDark, bold: true, fontSize: FontNormal);
            if (!isPar && !isMull)
            {
                // Under par is drawn in the birdie colour, level in normal text and over par in
                // the double-bogey colour; anything the three comparisons don't match falls to
                // TextDim.
                Brush vsFg = row.VsPar switch
                {
                    < 0 => BirdieStroke,
                    0 => TextDark,
                    > 0 => DblBogeyStroke,
                    _ => TextDim
                };
                Cell(grid, gr, ScVsPar, row.VsParStr, sumBg, vsFg, bold: true, fontSize: FontNormal);
            }
            else
            {
                Cell(grid, gr, ScVsPar, "", sumBg, TextDim, bold: false, fontSize: FontNormal);
            }

            gr++;
        }

        // The outline is added after all cells so it is drawn on top of their edges.
        AddBorder(grid, rowCount, ScCols);
    }

    /// <summary>Strokes Received table + its notice and footnote texts.</summary>
    private void BuildStrokesTable(ScorecardViewModel vm)
    {
        var grid = StrokesGrid;
        ClearGrid(grid);
        var rows = vm.StrokeRows;

        // Heading, notice and footnote are updated before the early return. The notice can appear
        // even with no rows, but the heading label and the footnote are hidden when there are
        // none.
        bool any = rows.Count > 0;
        StrokesLabel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        StrokesLabel.Text = vm.StrokesHeading;
        StrokesNoticeText.Text = vm.StrokesNotice;
        StrokesNoticeText.Visibility = string.IsNullOrEmpty(vm.StrokesNotice) ? Visibility.Collapsed : Visibility.Visible;
        StrokesFootnoteText.Text = vm.StrokesFootnotes;
        StrokesFootnoteText.Visibility =
            (rows.Count > 0 && !string.IsNullOrEmpty(vm.StrokesFootnotes)) ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count == 0) return;

        for (int c = 0; c < StrokeWidths.Length; c++) grid.ColumnDefinitions.Add(Col(StrokeWidths[c]));
        int rowCount = 1 + rows.Count;
        for (int r = 0; r < rowCount; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int c = 0; c < StrokeHeaders.Length; c++)
            Cell(grid, 0, c, StrokeHeaders[c], HeaderBg, HeaderFg, bold: true, fontSize: FontSmall, borderBrush: HeaderDivider);

        for (int r = 0; r < rows.Count; r++)
        {
            var sr = rows[r];
            // Rows alternate backgrounds starting with RowBg at data row 0, which is grid row 1.
            Brush zebra = r % 2 == 0 ? RowBg : AltRowBg;
            // The order must match StrokeHeaders; all six values are strings already formatted by
            // the view model.
            string[] vals = { sr.Name, sr.Index, sr.Tee, sr.Allowance, sr.Strokes, sr.Full18 };
            for (int c = 0; c < vals.Length; c++)
            {
                Cell(grid, r + 1, c, vals[c], zebra, TextDark, bold: c == 0, fontSize: FontSmall,
                    align: c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            }
        }
        AddBorder(grid, rowCount, StrokeWidths.Length);
    }

    private void BuildStatsTable(ScorecardViewModel vm)
    {
        var grid = StatsGrid;
        ClearGrid(grid);
        var rows = vm.StatsRows;

        // Only the label's visibility is set here; its text is not taken from the view model.
        StatsLabel.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count == 0) return;

        for (int c = 0; c < StatsWidths.Length; c++) grid.ColumnDefinitions.Add(Col(StatsWidths[c]));
        int rowCount = 1 + rows.Count;
        for (int r = 0; r < rowCount; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int c = 0; c < StatsHeaders.Length; c++)
            Cell(grid, 0, c, StatsHeaders[c], HeaderBg, HeaderFg, bold: true, fontSize: FontSmall, borderBrush: HeaderDivider);

        for (int r = 0; r < rows.Count; r++)
        {
            var cr = rows[r];
            Brush zebra = r % 2 == 0 ? RowBg : AltRowBg;
            // The counts are formatted with ToString using the current culture, while Fw and Gir
            // are used as the strings the row already holds.
            string[] vals = {
                cr.Name, cr.Hio.ToString(), cr.Alb.ToString(), cr.Eag.ToString(), cr.Bir.ToString(),
                cr.Bog.ToString(), cr.Dbog.ToString(), cr.Putts.ToString(), cr.Fw, cr.Gir
            };
            for (int c = 0; c < vals.Length; c++)
            {
                Cell(grid, r + 1, c, vals[c], zebra, TextDark, bold: c == 0, fontSize: FontSmall,
                    align: c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            }
        }
        AddBorder(grid, rowCount, StatsWidths.Length);
    }

    private void BuildStatusTable(ScorecardViewModel vm)
    {
        var grid = StatusGrid;
        ClearGrid(grid);
        var rows = vm.StatusRows;

        StatusLabel.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count == 0) return;

        for (int c = 0; c < StatusWidths.Length; c++) grid.ColumnDefinitions.Add(Col(StatusWidths[c]));
        int rowCount = 1 + rows.Count;
        for (int r = 0; r < rowCount; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int c = 0; c < StatusHeaders.Length; c++)
            Cell(grid, 0, c, StatusHeaders[c], HeaderBg, HeaderFg, bold: true, fontSize: FontSmall, borderBrush: HeaderDivider);

        // Cells bind to the status row properties IN PLACE, so property
        // changes repaint without a whole-grid rebuild.
        for (int r = 0; r < rows.Count; r++)
        {
            // Background, colour and weight are fixed here; only the Text changes later, and only
            // when the row raises change notification for the bound property.
            var sr = rows[r];
            Brush zebra = r % 2 == 0 ? RowBg : AltRowBg;
            for (int c = 0; c < StatusPropertyNames.Length; c++)
            {
                BoundCell(grid, r + 1, c, sr, StatusPropertyNames[c], zebra, TextDark, bold: c == 0, fontSize: FontSmall,
                    align: c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center);
            }
        }
        AddBorder(grid, rowCount, StatusWidths.Length);
    }

    // ---- cell helpers ----

    /// <summary>Plain text cell (headers, names, stats, status, strokes tables).</summary>
    private void Cell(Grid grid, int row, int col, string text, Brush bg, Brush fg, bool bold,
        FontStyle? fontStyle = null, double fontSize = FontNormal,
        HorizontalAlignment align = HorizontalAlignment.Center, Brush? borderBrush = null)
    {
        // The fontStyle argument is applied only when supplied, so callers that omit it get the
        // TextBlock default.
        var tb = CreateTextBlock(fg, bold, fontSize, align);
        tb.Text = text;
        if (fontStyle.HasValue) tb.FontStyle = fontStyle.Value;
        AddCell(grid, row, col, bg, tb, borderBrush);
    }

    /// <summary>
    /// A text cell whose Text is live ({Binding path} on source) rather than a
    /// build-time snapshot. Font sizing/colors are fixed at build time.
    /// </summary>
    private void BoundCell(Grid grid, int row, int col, object source, string propertyName,
        Brush bg, Brush fg, bool bold,
        double fontSize = FontNormal, HorizontalAlignment align = HorizontalAlignment.Center)
    {
        var tb = CreateTextBlock(fg, bold, fontSize, align);
        // Source is set explicitly, so the binding does not depend on the cell's inherited
        // DataContext.
        tb.SetBinding(TextBlock.TextProperty, new Binding(propertyName) { Source = source });
        AddCell(grid, row, col, bg, tb);
    }

    /// <summary>
    /// Bold maps to SemiBold rather than Bold. Both the padding and the vertical centring come from
    /// here for every text cell.
    /// </summary>
    private static TextBlock CreateTextBlock(Brush fg, bool bold, double fontSize, HorizontalAlignment align) => new()
    {
        Foreground = fg,
        FontSize = fontSize,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        HorizontalAlignment = align,
        VerticalAlignment = VerticalAlignment.Center,
        Padding = new Thickness(RowPadH, RowPadV, RowPadH, RowPadV)
    };

    /// <summary>
    /// Each cell draws only its right and bottom edges at half thickness, so neighbouring cells
    /// share one line; the outer top and left edges come from AddBorder.
    /// </summary>
    private void AddCell(Grid grid, int row, int col, Brush bg, UIElement child, Brush? borderBrush = null)
    {
        // Headers pass HeaderDivider as borderBrush; every other cell falls back to GridLineLight.
        var border = new Border
        {
            Background = bg,
            BorderBrush = borderBrush ?? GridLineLight,
            BorderThickness = new Thickness(0, 0, 0.5, 0.5),
            SnapsToDevicePixels = true,
            Child = child
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, col);
        grid.Children.Add(border);
    }

    /// <summary>
    /// Builds a layered cell: an optional symbol shape, then the score text, then an optional
    /// stroke pip at top right. Later children of the inner Grid are drawn over earlier ones.
    /// </summary>
    private void ScoreCell(Grid grid, int row, int col, ScorecardCell cell, Brush rowBg)
    {
        var border = new Border
        {
            Background = rowBg,
            BorderBrush = GridLineLight,
            BorderThickness = new Thickness(0, 0, 0.5, 0.5),
            SnapsToDevicePixels = true
        };
        // The minimums keep the cell large enough for the largest 24 × S symbol: 28 × S ≈ 43.8
        // high and 30 × S ≈ 47.0 wide.
        var cellGrid = new Grid { MinHeight = 28 * S, MinWidth = 30 * S };

        // ScoreSymbol.None and any unlisted value give null, which means no shape is drawn and the
        // text colour comes from the fallback below.
        Brush stroke = cell.Symbol switch
        {
            ScoreSymbol.None => null!,
            ScoreSymbol.BetterThanEagle => EagleStroke,
            ScoreSymbol.Eagle => EagleStroke,
            ScoreSymbol.Birdie => BirdieStroke,
            ScoreSymbol.Bogey => BogeyStroke,
            ScoreSymbol.DoubleBogey => DblBogeyStroke,
            ScoreSymbol.TriplePlus => DblBogeyStroke,
            _ => null!
        };

        switch (cell.Symbol)
        {
            // The translucent filled circle uses Opacity 0.2, which dims the outline along with
            // the fill.
            case ScoreSymbol.BetterThanEagle:
                cellGrid.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 22 * S, Height = 22 * S,
                    StrokeThickness = 1.5 * S, Stroke = stroke, Fill = stroke,
                    Opacity = 0.2,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                break;
            // Two concentric circles, 24 × S and 18 × S, mark an eagle; a single circle marks a
            // birdie.
            case ScoreSymbol.Eagle:
                cellGrid.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 24 * S, Height = 24 * S,
                    StrokeThickness = 1.2 * S, Stroke = stroke,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                cellGrid.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 18 * S, Height = 18 * S,
                    StrokeThickness = 1.2 * S, Stroke = stroke,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                break;
            case ScoreSymbol.Birdie:
                cellGrid.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 22 * S, Height = 22 * S,
                    StrokeThickness = 1.5 * S, Stroke = stroke,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                break;
            // Squares mirror the circles: one for bogey, two concentric for double bogey, and a
            // translucent filled one for triple or worse.
            case ScoreSymbol.Bogey:
                cellGrid.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = 22 * S, Height = 22 * S,
                    StrokeThickness = 1.5 * S, Stroke = stroke,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                break;
            case ScoreSymbol.DoubleBogey:
                cellGrid.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = 24 * S, Height = 24 * S,
                    StrokeThickness = 1.2 * S, Stroke = stroke,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                cellGrid.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = 18 * S, Height = 18 * S,
                    StrokeThickness = 1.2 * S, Stroke = stroke,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                break;
            case ScoreSymbol.TriplePlus:
                cellGrid.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = 22 * S, Height = 22 * S,
                    StrokeThickness = 1.5 * S, Stroke = stroke, Fill = stroke,
                    Opacity = 0.2,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                break;
        }

        // With a symbol the number takes the symbol's colour. Otherwise a completed cell uses
        // TextDark and an unfinished one TextDim.
        Brush fg = stroke ?? (cell.Completed ? TextDark : TextDim);
        cellGrid.Children.Add(new TextBlock
        {
            Text = cell.Display,
            Foreground = fg,
            FontSize = FontNormal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        // A null StrokeAdjust is passed as 0; StrokePip.Build may return null, in which case no
        // pip is added.
        var pip = StrokePip.Build(cell.StrokeAdjust.GetValueOrDefault(), StrokePipFg, StrokeGiveBackFg, S);
        if (pip != null)
        {
            pip.HorizontalAlignment = HorizontalAlignment.Right;
            pip.VerticalAlignment = VerticalAlignment.Top;
            // The pip is placed in the top-right corner, inset by 2 × S from the top and 3 × S
            // from the right.
            pip.Margin = new Thickness(0, 2 * S, 3 * S, 0);
            cellGrid.Children.Add(pip);
        }

        border.Child = cellGrid;
        Grid.SetRow(border, row);
        Grid.SetColumn(border, col);
        grid.Children.Add(border);
    }

    // ---- layout helpers ----

    private static void ClearGrid(Grid grid)
    {
        // Removing the children also removes the status-table bindings built in the previous pass
        // along with their TextBlocks.
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        grid.ColumnDefinitions.Clear();
    }

    /// <summary>
    /// Example: Col(ScSumW) gives 42 × S ≈ 65.7 units, a fixed pixel width rather than Auto or star
    /// sizing.
    /// </summary>
    private static ColumnDefinition Col(double width) =>
        new() { Width = new GridLength(width * S) };

    /// <summary>
    /// rowSpan and colSpan must be the full row and column counts for the outline to enclose the
    /// whole table.
    /// </summary>
    private void AddBorder(Grid grid, int rowSpan, int colSpan)
    {
        // Outline around the whole table, drawn over the cell borders.
        var border = new Border
        {
            BorderBrush = HeaderBg,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        };
        // Spanning from row 0, column 0 (the attached-property defaults) places the outline over
        // every cell. IsHitTestVisible false lets mouse input reach the cells underneath.
        Grid.SetRowSpan(border, rowSpan);
        Grid.SetColumnSpan(border, colSpan);
        grid.Children.Add(border);
    }
}
