namespace WelmeTor.Services;

/// <summary>
/// The disclaimer stage's (and the wizard's &lt;Disclaimer/&gt; step's) deliberately tiny
/// customer-copy markup: an operator's disclaimer body is authored in a plain text area and
/// the renderer gives it a paragraph break, a bullet list and inline bold/italic, so the
/// operator must not need raw XAML:
/// <list type="bullet">
/// <item><description><b>blank line</b> → paragraph break.</description></item>
/// <item><description><b>a line starting with <c>* </c>, <c>- </c> or <c>•</c></b> → a bullet
/// (each becomes its own list item).</description></item>
/// <item><description><b><c>**bold**</c></b> and <b><c>*italic*</c></b> (also
/// <c>_italic_</c>) → inline runs.</description></item></list>
/// Everything else renders verbatim — no other markup is interpreted, and an unmatched marker
/// renders verbatim too, so a stray <c>*</c> in customer copy never disappears.
/// </summary>
public static class SimLockDisclaimerMarkup
{
    /// <summary>
    /// A heading block is a line opening with one to six <c>#</c> and a space
    /// (<c># Title</c>, <c>### Section</c>).
    /// </summary>
    public enum BlockKind
    {
        Paragraph,
        Bullet,
        Heading,
    }

    /// <summary>One block of the parsed body.</summary>
    public sealed record Block(BlockKind Kind, IReadOnlyList<Run> Runs);

    /// <summary>One styled run — the unit both renderers (WPF and the WebView form) consume.</summary>
    public sealed record Run(string Text, bool Bold, bool Italic, bool LineBreak = false);

    /// <summary>
    /// Parses the body into blocks of styled runs. <c>null</c>/whitespace → no blocks.
    /// </summary>
    public static IReadOnlyList<Block> Parse(string? body)
    {
        var blocks = new List<Block>();
        if (string.IsNullOrWhiteSpace(body))
            return blocks;
        string[] lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var paragraph = new List<string>();
        void FlushParagraph()
        {
            if (paragraph.Count == 0)
                return;
            blocks.Add(new Block(BlockKind.Paragraph, InlinesOf(paragraph)));
            paragraph.Clear();
        }
        foreach (string raw in lines)
        {
            string line = raw.TrimEnd();
            if (line.Length == 0)
            {
                FlushParagraph();
                continue;
            }
            if (TryBullet(line, out string? bulletText))
            {
                FlushParagraph();
                blocks.Add(new Block(BlockKind.Bullet, Inlines(bulletText!)));
                continue;
            }
            if (TryHeading(line, out string? heading))
            {
                FlushParagraph();
                blocks.Add(new Block(BlockKind.Heading, Inlines(heading!)));
                continue;
            }
            paragraph.Add(line.TrimStart());
        }
        FlushParagraph();
        return blocks;
    }

    /// <summary>A leading <c>* </c>, <c>- </c> or <c>•</c> (a lone <c>*</c>/<c>-</c> with its space).</summary>
    private static bool TryBullet(string line, out string? text)
    {
        string trimmed = line.TrimStart();
        if (trimmed.Length >= 2 && (trimmed[0] is '*' or '-' or '•') && trimmed[1] == ' ' && trimmed.Length > 2)
        {
            text = trimmed.Substring(2).TrimStart();
            return text.Length > 0;
        }
        text = "";
        return false;
    }

    /// <summary>A leading run of 1–6 <c>#</c> followed by a space and a non-empty line.</summary>
    private static bool TryHeading(string line, out string? text)
    {
        string trimmed = line.TrimStart();
        int hashes = 0;
        while (hashes < trimmed.Length && trimmed[hashes] == '#' && hashes < 6)
            hashes++;
        if (hashes > 0 && hashes < trimmed.Length && trimmed[hashes] == ' ')
        {
            text = trimmed.Substring(hashes + 1).Trim();
            return text.Length > 0;
        }
        text = "";
        return false;
    }

    /// <summary>
    /// Inline runs over a paragraph's lines: every non-first line is preceded by a line-break
    /// run, shared by every consumer since both renderers consume the same Run list.
    /// </summary>
    private static IReadOnlyList<Run> InlinesOf(List<string> lines)
    {
        var runs = new List<Run>();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
                runs.Add(new Run(Text: "", Bold: false, Italic: false, LineBreak: true));
            runs.AddRange(Inlines(lines[i]));
        }
        return runs;
    }

    public static IReadOnlyList<Run> Inlines(string line)
    {
        var runs = new List<Run>();
        var text = new System.Text.StringBuilder();
        var bold = false;
        var italic = false;
        void Flush()
        {
            if (text.Length == 0)
                return;
            runs.Add(new Run(Text: text.ToString(), Bold: bold, Italic: italic));
            text.Clear();
        }
        char italicMarker = '\0';
        var i = 0;
        while (i < line.Length)
        {
            char c = line[i];
            if (c == '*' && i + 1 < line.Length && line[i + 1] == '*')
            {
                if (bold || line.IndexOf("**", i + 2, StringComparison.Ordinal) >= 0)
                {
                    Flush();
                    bold = !bold;
                    i += 2;
                    continue;
                }
                text.Append(c);
                i++;
                continue;
            }
            bool isItalic = c == '*' || c == '_';
            if (isItalic)
            {
                bool opens = !italic && i + 1 < line.Length && !char.IsWhiteSpace(line[i + 1])
                    && !(c == '_' && i > 0 && char.IsLetterOrDigit(line[i - 1]))
                    && ItalicCloserAt(line, c, i + 1) >= 0;
                bool closes = italic && italicMarker == c && IsItalicCloser(line, c, i);
                if (opens || closes)
                {
                    Flush();
                    italic = !italic;
                    italicMarker = italic ? c : '\0';
                    i++;
                    continue;
                }
            }
            text.Append(c);
            i++;
        }
        Flush();
        return runs;
    }

    /// <summary>First position after <paramref name="from"/> that closes an italic run with
    /// <paramref name="marker"/> under the same rules as an explicit closer; -1 if none.</summary>
    private static int ItalicCloserAt(string line, char marker, int from)
    {
        for (var k = from + 1; k < line.Length; k++)
            if (line[k] == marker && IsItalicCloser(line, marker, k))
                return k;
        return -1;
    }

    /// <summary>An italic CLOSER needs a non-whitespace char before it; a <c>_</c> closer also
    /// must not be followed by a letter/digit (<c>snake_case_name</c> stays literal).</summary>
    private static bool IsItalicCloser(string line, char marker, int j)
        => j > 0 && !char.IsWhiteSpace(line[j - 1])
           && !(marker == '_' && j + 1 < line.Length && char.IsLetterOrDigit(line[j + 1]));
}
