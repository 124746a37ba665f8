using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelmeTor.Services;

/// <summary>One highlighted piece of a rendered config line.</summary>
public sealed record ConfigSpan(ConfigSpanKind Kind, string Text, bool Match = false);

/// <summary>One visible line of the rendered config: its dotted path, how deep it sits, and its spans.</summary>
public sealed record ConfigLine(string Path, int Depth, IReadOnlyList<ConfigSpan> Spans);

public sealed record ConfigSearchResult(IReadOnlyList<ConfigLine> Lines, int Matches);

/// <summary>
/// Renders a parsed config document (as a <see cref="JsonElement"/>) as JSON-style lines,
/// and filters/highlights them against the query the way a search does.
/// </summary>
public static class ConfigSearch
{
    /// <summary>Two spaces per level of nesting.</summary>
    private const string Indent = "  ";

    public static ConfigSearchResult Render(JsonElement root, string query, bool inContext)
    {
        ConfigSearch.Run run = new ConfigSearch.Run((query ?? "").Trim(), inContext);
        if (run.Query.Length > 0 && !run.Any(null!, root))
        {
            return new ConfigSearchResult(Array.Empty<ConfigLine>(), 0);
        }

        run.Draw(null!, root, 0, "", false, false);

        return new ConfigSearchResult(
            run.Lines,
            run.Lines.Sum(line => line.Spans.Count(span => span.Match)));
    }

    public static string Pad(int depth)
    {
        return depth <= 0 ? "" : string.Concat(Enumerable.Repeat(Indent, depth));
    }

    /// <summary>
    /// One render. Kept as an instance so the query and in-context flag are captured once
    /// instead of threaded through every call.
    /// </summary>
    private sealed class Run
    {
        private readonly bool inContext;

        public Run(string query, bool inContext)
        {
            this.inContext = inContext;
            Query = query;
            Lines = new List<ConfigLine>();
        }

        public string Query { get; }
        public List<ConfigLine> Lines { get; }

        private bool Hit(string text)
        {
            return Query.Length > 0 && text.Contains(Query, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBranch(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    return value.EnumerateObject().Any();
                case JsonValueKind.Array:
                    // An array holding only scalars renders inline, so descending it would only
                    // ever lead to a matching element that then wouldn't be shown
                    return value.EnumerateArray().Any(item =>
                        item.ValueKind == JsonValueKind.Object || item.ValueKind == JsonValueKind.Array);
                default:
                    return false;
            }
        }

        private static string LeafText(JsonElement value)
        {
            // String rawtext keeps its surrounding quotes — strip them here so the renderer
            // can re-add them, since it owns quote colouring and highlighting
            string raw = value.GetRawText();
            return value.ValueKind == JsonValueKind.String
                ? raw.Substring(1, raw.Length - 2)
                : raw;
        }

        private static IEnumerable<(string? Name, JsonElement Value)> Children(JsonElement value)
        {
            return value.ValueKind == JsonValueKind.Object
                ? value.EnumerateObject().Select(member => ((string?)member.Name, member.Value))
                : value.EnumerateArray().Select(item => ((string?)null, item));
        }

        /// <summary>
        /// True if this node's own text matches. For a branch that's only its key or bracket —
        /// its contents are reached through <see cref="Any"/> and the recursion, which keeps
        /// what goes into and out of <see cref="Draw"/> agreeing.
        /// </summary>
        private bool Own(string? name, JsonElement value)
        {
            if (name != null && Hit(name))
            {
                return true;
            }

            if (IsBranch(value))
            {
                return false;
            }

            return value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray().Any(item => Hit(LeafText(item)))
                : value.ValueKind != JsonValueKind.Object && Hit(LeafText(value));
        }

        public bool Any(string? name, JsonElement value)
        {
            return Own(name, value) || (IsBranch(value) && Children(value).Any(child => Any(child.Name, child.Value)));
        }

        /// <summary>Text with the matched runs highlighted.</summary>
        private void Marked(List<ConfigSpan> spans, ConfigSpanKind kind, string text)
        {
            if (Query.Length == 0)
            {
                spans.Add(new ConfigSpan(kind, text));
                return;
            }

            int position = 0;
            while (true)
            {
                int hit = text.IndexOf(Query, position, StringComparison.OrdinalIgnoreCase);
                if (hit < 0)
                {
                    break;
                }

                if (hit > position)
                {
                    spans.Add(new ConfigSpan(kind, text.Substring(position, hit - position)));
                }

                spans.Add(new ConfigSpan(kind, text.Substring(hit, Query.Length), true));
                position = hit + Query.Length;
            }

            if (position < text.Length)
            {
                spans.Add(new ConfigSpan(kind, text.Substring(position)));
            }
        }

        /// <summary>A scalar rendered as it is in the file: quoted strings, bare numbers and booleans.</summary>
        private void Leaf(List<ConfigSpan> spans, JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    spans.Add(new ConfigSpan(ConfigSpanKind.String, "\""));
                    Marked(spans, ConfigSpanKind.String, LeafText(value));
                    spans.Add(new ConfigSpan(ConfigSpanKind.String, "\""));
                    break;
                case JsonValueKind.Number:
                    Marked(spans, ConfigSpanKind.Number, LeafText(value));
                    break;
                case JsonValueKind.Object:
                    // An empty branch: a bracketed line, but no children to descend into
                    spans.Add(new ConfigSpan(ConfigSpanKind.Punctuation, "{}"));
                    break;
                default:
                    Marked(spans, ConfigSpanKind.Keyword, LeafText(value));
                    break;
            }
        }

        private void Put(int depth, string path, List<ConfigSpan> spans)
        {
            Lines.Add(new ConfigLine(path, depth, spans));
        }

        /// <summary>
        /// Lays a node out as one line, or — for a branch — an opening line, its children and a
        /// closing one.
        /// </summary>
        public void Draw(string? name, JsonElement value, int depth, string path, bool comma, bool all)
        {
            List<ConfigSpan> spans = new List<ConfigSpan>();
            if (name != null)
            {
                spans.Add(new ConfigSpan(ConfigSpanKind.Name, "\""));
                Marked(spans, ConfigSpanKind.Name, name);
                spans.Add(new ConfigSpan(ConfigSpanKind.Name, "\""));
                spans.Add(new ConfigSpan(ConfigSpanKind.Punctuation, ": "));
            }

            if (!IsBranch(value))
            {
                if (value.ValueKind == JsonValueKind.Array)
                {
                    spans.Add(new ConfigSpan(ConfigSpanKind.Punctuation, "["));
                    bool first = true;
                    foreach (JsonElement item in value.EnumerateArray())
                    {
                        if (!first)
                        {
                            spans.Add(new ConfigSpan(ConfigSpanKind.Punctuation, ", "));
                        }

                        Leaf(spans, item);
                        first = false;
                    }

                    spans.Add(new ConfigSpan(ConfigSpanKind.Punctuation, "]"));
                }
                else
                {
                    Leaf(spans, value);
                }

                if (comma)
                {
                    spans.Add(new ConfigSpan(ConfigSpanKind.Punctuation, ","));
                }

                Put(depth, path, spans);
                return;
            }

            bool isList = value.ValueKind == JsonValueKind.Array;
            List<(string? Name, JsonElement Value)> member = Children(value).ToList();

            // Everything shows unless an in-context search is running; a branch whose own
            // key matches shows all of its children.
            bool open = all || !inContext || Query.Length == 0 || name != null && Hit(name);
            List<int> shown = new List<int>();
            for (int index = 0; index < member.Count; index++)
            {
                if (open || Any(member[index].Name, member[index].Value))
                {
                    shown.Add(index);
                }
            }

            spans.Add(new ConfigSpan(ConfigSpanKind.Punctuation, isList ? "[" : "{"));
            Put(depth, path, spans);

            for (int position = 0; position < shown.Count; position++)
            {
                int index = shown[position];
                (string? childName, JsonElement childValue) = member[index];
                string childPath = isList
                    ? $"{path}[{index}]"
                    : path.Length > 0 ? path + "." + childName : childName!;
                Draw(childName, childValue, depth + 1, childPath, position < shown.Count - 1, open);
            }

            int hidden = member.Count - shown.Count;
            if (hidden > 0)
            {
                Put(depth + 1, path, new List<ConfigSpan> { new ConfigSpan(ConfigSpanKind.More, $"… {hidden} more not shown") });
            }

            List<ConfigSpan> closing = new List<ConfigSpan> { new ConfigSpan(ConfigSpanKind.Punctuation, isList ? "]" : "}") };
            if (comma)
            {
                closing.Add(new ConfigSpan(ConfigSpanKind.Punctuation, ","));
            }

            Put(depth, path, closing);
        }
    }
}
