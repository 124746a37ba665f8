using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services;

public static class LogTailRules
{
    /// <summary>The console's log view shows the last this many lines.</summary>
    public const int Lines = 200;

    /// <summary>How much of a log file's tail is read to build the view.</summary>
    public const int ReadBytes = 96 * 1024;

    /// <summary>
    ///     Turns a chunk of a log file into its last lines.
    ///     When the chunk starts mid-file its first, partial line is dropped —
    ///     unless the file genuinely starts there.
    /// </summary>
    public static IReadOnlyList<string> Tail(string chunk, bool startsMidFile, int max = Lines)
    {
        if (string.IsNullOrEmpty(chunk) || max <= 0)
        {
            return Array.Empty<string>();
        }

        var all = chunk.Replace("\r\n", "\n").Split('\n').ToList();
        if (startsMidFile && all.Count > 0)
        {
            all.RemoveAt(0);
        }

        if (all.Count > 0 && all[^1].Length == 0)
        {
            all.RemoveAt(all.Count - 1);
        }

        return all.Count > max ? all.GetRange(all.Count - max, max) : all;
    }
}
