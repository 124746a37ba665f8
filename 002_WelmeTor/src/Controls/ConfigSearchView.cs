/*
 * Shows a parsed JSON configuration in a read-only rich text box, rebuilt by Redraw from the lines
 * that ConfigSearch.Render returns for the current query and mode. Typing restarts a short timer
 * so the tree redraws once the keys pause, while Enter or Search redraws at once. Each highlighted
 * span becomes a Run kept in order in _matches, and Go walks that list with wraparound, marking
 * one run as current. Selecting a line, by click or by Go, shows the path that Redraw stored in
 * the paragraph's Tag. The _drawing flag keeps the caret moves caused by swapping documents from
 * selecting a line while Redraw runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// Every setting in a produced config: its path as a breadcrumb, its value, and the matches of a
/// search marked in place, either inside the sections that hold them or across the whole file.
///
/// The search draws its own lines, in order, with the matches inside them.
/// </summary>
public sealed class ConfigSearchView : DockPanel
{
    private readonly TextBox _query = new();
    private readonly Button _inContext = new() { Content = "In context" };
    private readonly Button _wholeFile = new() { Content = "Whole file" };
    private readonly TextBlock _count = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _previous = new() { Content = "▲", ToolTip = "Previous match (Shift+Enter)" };
    private readonly Button _next = new() { Content = "▼", ToolTip = "Next match (Enter)" };
    private readonly RichTextBox _tree = new();
    private readonly TextBox _path = new();
    private readonly Button _copyPath = new() { Content = "Copy path" };
    /// <summary>
    /// Debounce timer: every text change stops and restarts it, so Redraw runs only after 180 ms
    /// without a keystroke.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(180) };

    /// <summary>
    /// Both are null until SetJson is first called, which Redraw shows as "No configuration yet.";
    /// after a failed parse only _failure is set, holding the raw text.
    /// </summary>
    private System.Text.Json.JsonDocument? _document;
    private string? _failure;
    private bool _context = true;
    /// <summary>
    /// Match runs in document order; _current indexes into it and is -1 while none is marked
    /// current.
    /// </summary>
    private readonly List<Run> _matches = [];
    private int _current = -1;
    private Paragraph? _selected;
    /// <summary>
    /// Set while Redraw replaces the document, so the SelectionChanged events that replacement
    /// raises are ignored.
    /// </summary>
    private bool _drawing;

    private const string NoPath = "Click a line to see where it sits";

    public ConfigSearchView()
    {
        LastChildFill = true;

        _query.SetResourceReference(StyleProperty, "DarkTextBox");
        _query.SetResourceReference(Control.PaddingProperty, "InputPadding");
        _query.ToolTip = "Search names and values";
        _query.TextChanged += (_, _) => { _typing!.Stop(); _typing.Start(); };
        _query.PreviewKeyDown += OnQueryKey;
        // The tick stops the timer first so each pause in typing redraws once, not every 180 ms.
        _typing!.Tick += (_, _) => { _typing.Stop(); Redraw(); };

        _inContext.Click += (_, _) => SetMode(context: true);
        _wholeFile.Click += (_, _) => SetMode(context: false);
        _inContext.ToolTip = "Each match, inside the sections that hold it";
        _wholeFile.ToolTip = "The whole configuration, with the matches marked";

        _count.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryFg");
        _count.SetResourceReference(TextBlock.FontSizeProperty, "UtilityFontSize");
        _count.SetResourceReference(MarginProperty, "InlineSpacing");

        foreach (var button in new[] { _previous, _next })
        {
            button.SetResourceReference(StyleProperty, "SmallSecondaryButton");
            button.SetResourceReference(MarginProperty, "ConsoleButtonGap");
        }
        // Go wraps the index, so Previous on the first match moves to the last.
        _previous.Click += (_, _) => Go(_current - 1);
        _next.Click += (_, _) => Go(_current + 1);

        var modes = new StackPanel { Orientation = Orientation.Horizontal };
        _inContext.SetResourceReference(MarginProperty, "InlineSpacing");
        _wholeFile.SetResourceReference(MarginProperty, "ConsoleButtonGap");
        modes.Children.Add(_inContext);
        modes.Children.Add(_wholeFile);
        modes.Children.Add(_count);
        modes.Children.Add(_previous);
        modes.Children.Add(_next);

        var searchLabel = new TextBlock { Text = "Search", VerticalAlignment = VerticalAlignment.Center };
        searchLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryFg");
        searchLabel.SetResourceReference(TextBlock.FontSizeProperty, "UtilityFontSize");
        searchLabel.SetResourceReference(MarginProperty, "LabelSpacing");
        var searchHead = new DockPanel();
        DockPanel.SetDock(searchLabel, Dock.Left);
        DockPanel.SetDock(modes, Dock.Right);
        searchHead.Children.Add(searchLabel);
        searchHead.Children.Add(modes);
        searchHead.Children.Add(_query);
        DockPanel.SetDock(searchHead, Dock.Top);
        Children.Add(searchHead);

        var pathLabel = new TextBlock { Text = "Path", VerticalAlignment = VerticalAlignment.Center };
        pathLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryFg");
        pathLabel.SetResourceReference(TextBlock.FontSizeProperty, "UtilityFontSize");
        pathLabel.SetResourceReference(MarginProperty, "LabelSpacing");
        _path.SetResourceReference(StyleProperty, "MonoValueBox");
        _path.Text = NoPath;
        _copyPath.SetResourceReference(StyleProperty, "SmallSecondaryButton");
        _copyPath.SetResourceReference(MarginProperty, "InlineSpacing");
        _copyPath.Click += (_, _) =>
        {
            // The root line's path is an empty string, so copying does nothing while the root or a
            // plain message line is selected.
            var text = _selected?.Tag as string;
            if (text is { Length: > 0 }) Clipboard.SetText(text);
        };
        var pathHead = new DockPanel();
        pathHead.SetResourceReference(MarginProperty, "SmallFieldSpacing");
        DockPanel.SetDock(pathLabel, Dock.Left);
        DockPanel.SetDock(_copyPath, Dock.Right);
        pathHead.Children.Add(pathLabel);
        pathHead.Children.Add(_copyPath);
        pathHead.Children.Add(_path);
        DockPanel.SetDock(pathHead, Dock.Bottom);
        Children.Add(pathHead);

        _tree.IsReadOnly = true;
        _tree.IsReadOnlyCaretVisible = false;
        _tree.IsUndoEnabled = false;
        _tree.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _tree.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _tree.SetResourceReference(BackgroundProperty, "FormBg");
        _tree.SetResourceReference(Control.ForegroundProperty, "LabelFg");
        _tree.SetResourceReference(Control.BorderBrushProperty, "ControlBorder");
        _tree.SetResourceReference(Control.PaddingProperty, "InputPadding");
        _tree.SetResourceReference(Control.FontFamilyProperty, "MonoFont");
        _tree.SetResourceReference(Control.FontSizeProperty, "UtilityFontSize");
        _tree.SetResourceReference(TextBoxBase.SelectionBrushProperty, "Brand700Bg");
        _tree.SetResourceReference(MarginProperty, "SmallFieldSpacing");
        _tree.SelectionChanged += (_, _) =>
        {
            if (_drawing) return;
            // A click moves the caret, and the paragraph holding the caret is the line the user
            // picked.
            var line = _tree.CaretPosition?.Paragraph;
            if (line is not null) Select(line);
        };
        Children.Add(_tree);

        // Builds the first view; with no configuration set yet this prints the placeholder
        // message.
        SetMode(context: true);
    }

    public double TreeHeight
    {
        get => _tree.Height;
        set => _tree.Height = value;
    }

    /// <summary>The configuration to search.</summary>
    public void SetJson(string json)
    {
        // The previous JsonDocument is released before it is replaced, since it holds pooled
        // buffers until disposed.
        _document?.Dispose();
        _document = null;
        _failure = null;
        try { _document = System.Text.Json.JsonDocument.Parse(json); }
        catch (System.Text.Json.JsonException) { _failure = json; }
        Redraw();
    }

    /// <summary>Type into the field. Used to open a tree already filtered, and by tests.</summary>
    public void Search(string words)
    {
        _query.Text = words;
        // Setting Text raised TextChanged and started the timer; stopping it prevents a second,
        // delayed redraw of the same query.
        _typing!.Stop();
        Redraw();
    }

    private void SetMode(bool context)
    {
        _context = context;
        _inContext.SetResourceReference(StyleProperty, context ? "SmallPrimaryButton" : "SmallSecondaryButton");
        _wholeFile.SetResourceReference(StyleProperty, context ? "SmallSecondaryButton" : "SmallPrimaryButton");
        Redraw();
    }

    // Enter before the timer has fired commits now; the timer exists to not redraw on every key.
    private void OnQueryKey(object sender, KeyEventArgs e)
    {
        // Any other key is left for the TextBox to handle as normal input.
        if (e.Key != Key.Return) return;
        e.Handled = true;
        // While the timer is still running the typed query has not been drawn yet, so Enter draws
        // it instead of stepping to a match.
        if (_typing!.IsEnabled) { _typing.Stop(); Redraw(); return; }
        Go(_current + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1));
    }

    private Brush BrushFor(ConfigSpanKind kind) => (Brush)FindResource(kind switch
    {
        ConfigSpanKind.Name => "JsonNameFg",
        ConfigSpanKind.String => "JsonStringFg",
        ConfigSpanKind.Number => "JsonNumberFg",
        ConfigSpanKind.Keyword => "JsonKeywordFg",
        ConfigSpanKind.More => "SubtleFg",
        _ => "JsonPunctuationFg",
    });

    private void Redraw()
    {
        _drawing = true;
        try
        {
            // Every redraw rebuilds the match list and selection from scratch, so old Run and
            // Paragraph references must not survive.
            _matches.Clear();
            _current = -1;
            _selected = null;
            _path.Text = NoPath;
            _count.Text = "";

            var document = new FlowDocument { PagePadding = new Thickness(0) };
            var query = _query.Text.Trim();
            if (_document is null)
            {
                // A file that will not parse is printed whole -- it is the thing being looked at.
                document.Blocks.Add(Plain(_failure ?? "No configuration yet."));
            }
            else
            {
                var result = ConfigSearch.Render(_document.RootElement, query, _context);
                // With no lines the loop below adds nothing and the page width falls to its 400
                // floor.
                if (result.Lines.Count == 0)
                {
                    document.Blocks.Add(Plain($"No setting has \"{query}\" in its name or value."));
                    _count.Text = "0 matches";
                }

                var width = 0;
                foreach (var line in result.Lines)
                {
                    // The Tag carries the setting's path for Select and for the Copy path button.
                    var paragraph = new Paragraph { Margin = new Thickness(0), Tag = line.Path };
                    // The column count assumes two characters of indent per depth level, the same
                    // measure used for the page width below.
                    var column = line.Depth * 2;
                    if (line.Depth > 0)
                        paragraph.Inlines.Add(new Run(ConfigSearch.Pad(line.Depth)));
                    foreach (var span in line.Spans)
                    {
                        var run = new Run(span.Text) { Foreground = BrushFor(span.Kind) };
                        if (span.Kind == ConfigSpanKind.More) run.FontStyle = FontStyles.Italic;
                        if (span.Match)
                        {
                            run.Background = (Brush)FindResource("SearchMatchBg");
                            run.Foreground = (Brush)FindResource("ControlFg");
                            // Runs are added in drawing order, which is the order Previous and
                            // Next walk them.
                            _matches.Add(run);
                        }
                        paragraph.Inlines.Add(run);
                        column += span.Text.Length;
                    }
                    if (column > width) width = column;
                    document.Blocks.Add(paragraph);
                }

                // Sized to the widest line so the text scrolls sideways instead of re-wrapping under
                // the arrows. A tree has to read as a tree.
                var charWidth = _tree.FontSize * 0.6;
                // With a font size of 12 each character is taken as 7.2 units, so a widest line of
                // 80 characters gives 80 * 7.2 + 40 = 616, while short trees keep the 400 minimum.
                document.PageWidth = Math.Max(400, width * charWidth + 40);
            }

            _tree.Document = document;
            _tree.ScrollToHome();
        }
        finally
        {
            // Cleared in finally so an exception while drawing cannot leave caret selection
            // switched off.
            _drawing = false;
        }

        // This runs after _drawing is cleared so that Go(0) can select the first match's line and
        // show its path.
        var any = _matches.Count > 0;
        _previous.IsEnabled = any;
        _next.IsEnabled = any;
        if (any) Go(0);
    }

    private Paragraph Plain(string text)
    {
        // Message paragraphs carry no Tag, so selecting one shows the NoPath prompt.
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
        paragraph.SetResourceReference(TextElement.ForegroundProperty, "SecondaryFg");
        return paragraph;
    }

    private void Go(int index)
    {
        if (_matches.Count == 0) return;

        // The previous current run goes back to the ordinary match colours; the bounds check
        // covers _current being -1 after a redraw.
        if (_current >= 0 && _current < _matches.Count)
        {
            _matches[_current].Background = (Brush)FindResource("SearchMatchBg");
            _matches[_current].Foreground = (Brush)FindResource("ControlFg");
        }
        // The double modulo wraps both ways: with 5 matches, index -1 gives ((-1 % 5) + 5) % 5 = 4
        // and index 5 gives 0.
        _current = ((index % _matches.Count) + _matches.Count) % _matches.Count;
        var run = _matches[_current];
        run.Background = (Brush)FindResource("SearchCurrentBg");
        run.Foreground = (Brush)FindResource("SearchCurrentFg");
        // Match runs are added straight into a paragraph's inlines, so the parent is the line to
        // select.
        if (run.Parent is Paragraph line) Select(line);
        run.BringIntoView();
        _count.Text = $"{_current + 1} of {_matches.Count}";
    }

    private void Select(Paragraph line)
    {
        // Clicking within the already selected line changes nothing.
        if (ReferenceEquals(_selected, line)) return;
        if (_selected is not null) _selected.Background = null;
        _selected = line;
        line.SetResourceReference(TextElement.BackgroundProperty, "SearchLineBg");

        var path = line.Tag as string;
        // A null Tag marks a message paragraph and an empty path marks the root of the
        // configuration.
        _path.Text = path is null ? NoPath : path.Length == 0 ? "(the whole configuration)" : path;
    }
}
