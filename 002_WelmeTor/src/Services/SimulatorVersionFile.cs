using System;
using System.IO;

namespace WelmeTor.Services;

// The one reader of the simulator's version file.
//
// READ-ONLY BY CONSTRUCTION: a FileStream opened FileAccess.Read under FileShare.ReadWrite — the
// only handle in this class. No method here can create, write, or otherwise disturb the file.
//
// Two readers:
//   - Read             — returns the first plausible line of the file, or null. The absence of
//                        the file is not treated as an error.
//   - ReadForHeartbeat — the same reading, routed through SimulatorStatusReads so that it is
//                        memoised while status reads are held.
internal static class SimulatorVersionFile
{
    // A version is a short token. A huge or binary file must not be slurped wholesale and shown;
    // past this length the read is refused.
    private const int MaxLength = 100;

    /// <summary>
    /// First plausible line of the file, or null. Plausible = non-blank after trimming, at most
    /// <see cref="MaxLength"/> chars, no control characters.
    /// </summary>
    public static string? Read(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string text;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            text = reader.ReadToEnd();
        }
        catch { return null; }   // missing / locked / unreadable is not a failure to surface

        return FirstPlausibleLine(text);
    }

    /// <summary>
    /// The heartbeat's reading: <see cref="Read"/>, memoised by path through
    /// <see cref="SimulatorStatusReads"/>.
    /// </summary>
    public static string? ReadForHeartbeat(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        return SimulatorStatusReads.Read("version:" + path, () => Read(path));
    }

    /// <summary>First plausible single line of <paramref name="text"/>, or null.</summary>
    internal static string? FirstPlausibleLine(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.Length > MaxLength) return null;     // refuse rather than slurp a blob
            foreach (var ch in line)
                if (char.IsControl(ch)) return null;      // binary / NUL residue
            return line;
        }
        return null;
    }
}
