using System.IO;
using System.Text;

namespace GspTools.Core.Services;

/// <summary>
/// Tails the incremental Unity Player log and reports which scene type the game most recently
/// loaded. The side-track-drill tool uses this to know when the player has launched a practice
/// range (Settings Range menu → Practice Range / Long Drive / Skill Test) so it can discover
/// the range's tracking manager and arm breaks-by-shots collection.
///
/// Scene markers (extracted from GameAssembly.dll):
///   `RangeLevelLoaded()`      → practice range / long drive / skill test scene loaded.
///   `Loading Course file …`   → a golf course (not a range).
///   `Round End Init`          → a round has exited; reset range flag.
///   `Load Reset Scene`        → return to main menu; reset range flag.
///
/// Usage:
/// <code>
///   var reader = new PlayerLogSceneReader(@"C:\Users\…\Player-prev.log");
///   var state  = reader.Read();   // cheap poll — tails only new bytes
///   if (state.IsRange &amp;&amp; state.RangeLoadCount &gt; lastKnown) { /* discover tracking manager */ }
/// </code>
/// </summary>
public sealed class PlayerLogSceneReader
{
    private const string RangeMarker = "RangeLevelLoaded()";
    private const string CourseMarker = "Loading Course file ";
    private const string LongDriveMarker = "Loading course LongDrive";
    private const string PracticeRangeMarker = "Loading course Practice";
    private const string SkillTestMarker = "Loading course Skill Test";
    private const string CourseParseMarker = "GreenKeeper Course Parse";
    private const string PipelineMarker = "Course pipeline detected from extension: ";
    private const string ResetMarker = "Load Reset Scene";
    private const string ExitMarker = "Round End Init";
    private const string ResumeMarker = "Settings Round holes, state, game from DB round: ";

    private readonly Func<string?> _pathResolver;
    private string? _resolvedPath;
    private long _offset;
    private bool _lastSceneIsRange;
    private int _rangeLoadCount;
    private int _roundExitCount;
    private bool _bound;
    private int _bindCount;
    private bool _lastSceneIsCourse;
    private int? _resumedRoundId;
    /// <summary>
    /// True immediately after a `GreenKeeper Course Parse` marker, until the next non-empty line
    /// is consumed as the course name.
    /// </summary>
    private bool _awaitingCourseName;
    private string? _loadedCourseName;
    /// <summary>
    /// The loaded course's on-disk folder name, derived from the parenthesised file path on the
    /// <c>Course pipeline detected from extension: </c> line: the directory that holds that file.
    /// </summary>
    private string? _loadedCourseFolder;

    public PlayerLogSceneReader(string logPath) : this(() => logPath) { }

    public PlayerLogSceneReader(Func<string?> pathResolver) =>
        _pathResolver = pathResolver;

    private readonly object _lock = new();

    public RangeSceneState Read()
    {
        lock (_lock) { return ReadCore(); }
    }

    private RangeSceneState ReadCore()
    {
        try
        {
            var resolved = _pathResolver();
            if (resolved is null || !File.Exists(resolved))
                return Snapshot();

            if (!string.Equals(resolved, _resolvedPath, StringComparison.OrdinalIgnoreCase))
            {
                _resolvedPath = resolved;
                Rebind();
            }

            using var fs = new FileStream(resolved, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);

            var length = fs.Length;
            if (length < _offset)
                Rebind();
            _bound = true;
            if (length == _offset)
                return Snapshot();

            fs.Seek(_offset, SeekOrigin.Begin);
            var bytes = new byte[length - _offset];
            var read = fs.Read(bytes, 0, bytes.Length);
            var lastNewline = Array.LastIndexOf(bytes, (byte)'\n', read - 1);
            if (lastNewline < 0)
                return Snapshot();

            var text = Encoding.UTF8.GetString(bytes, 0, lastNewline + 1);
            _offset += lastNewline + 1;
            Scan(text);

            return Snapshot();
        }
        catch (IOException) { /* Player log is being rewritten. */ }
        catch (UnauthorizedAccessException) { }
        return Snapshot();
    }

    private void Scan(string text)
    {
        var start = 0;
        while (start < text.Length)
        {
            var end = text.IndexOf('\n', start);
            if (end < 0) end = text.Length;
            var line = text.AsSpan(start, end - start);
            var trimmed = line.Trim();

            // The first non-empty line after a `GreenKeeper Course Parse` marker is the course name.
            if (_awaitingCourseName)
            {
                if (trimmed.Length > 0)
                {
                    _loadedCourseName = trimmed.ToString();
                    _awaitingCourseName = false;
                }
            }
            else if (trimmed.Equals(CourseParseMarker, StringComparison.Ordinal))
            {
                _awaitingCourseName = true;
                // Reset so a failed/empty-name parse can't inherit the previous course's name.
                _loadedCourseName = null;
                _loadedCourseFolder = null;
            }
            // The pipeline line carries the course file path in parentheses; its directory is the course folder.
            else if (line.Contains(PipelineMarker, StringComparison.Ordinal))
            {
                _loadedCourseFolder = FolderOfCourseFile(line);
            }

            if (line.Contains(RangeMarker, StringComparison.Ordinal) ||
                trimmed.Equals(LongDriveMarker, StringComparison.Ordinal))
            {
                _lastSceneIsRange = true;
                _rangeLoadCount++;
                _lastSceneIsCourse = false;
                _resumedRoundId = null;
            }
            else if (trimmed.Equals(PracticeRangeMarker, StringComparison.Ordinal) ||
                     trimmed.Equals(SkillTestMarker, StringComparison.Ordinal))
            {
                // Only treat as a range when no course or range is already active.
                if (!_lastSceneIsCourse && !_lastSceneIsRange)
                {
                    _lastSceneIsRange = true;
                    _rangeLoadCount++;
                    _resumedRoundId = null;
                }
            }
            else if (line.Contains(CourseMarker, StringComparison.Ordinal))
            {
                _lastSceneIsRange = false;
                _lastSceneIsCourse = true;
                _resumedRoundId = null;
            }
            else if (line.Contains(ResetMarker, StringComparison.Ordinal))
            {
                _lastSceneIsRange = false;
                _lastSceneIsCourse = false;
                _resumedRoundId = null;
                _awaitingCourseName = false;
                _loadedCourseName = null;
                _loadedCourseFolder = null;
            }
            else if (line.Contains(ResumeMarker, StringComparison.Ordinal))
            {
                // Track which round the game is actually viewing.
                var markerIdx = line.IndexOf(ResumeMarker, StringComparison.Ordinal);
                var idPart = line.Slice(markerIdx + ResumeMarker.Length).Trim();
                if (int.TryParse(idPart, out var resumedId))
                    _resumedRoundId = resumedId;
            }

            if (line.Contains(ExitMarker, StringComparison.Ordinal))
            {
                _roundExitCount++;
                _lastSceneIsCourse = false;
                _resumedRoundId = null;
            }

            start = end + 1;
        }
    }

    private void Rebind()
    {
        _offset = 0;
        _lastSceneIsRange = false;
        _rangeLoadCount = 0;
        _roundExitCount = 0;
        _lastSceneIsCourse = false;
        _resumedRoundId = null;
        _awaitingCourseName = false;
        _loadedCourseName = null;
        _loadedCourseFolder = null;
        _bindCount++;
    }

    /// <summary>
    /// Extracts the course folder name from a pipeline line: takes the path inside the last
    /// pair of parentheses and returns the name of the directory that holds the file.
    /// Returns null if the line doesn't have that shape.
    /// </summary>
    private static string? FolderOfCourseFile(ReadOnlySpan<char> line)
    {
        var open = line.LastIndexOf('(');
        var close = line.LastIndexOf(')');
        if (open < 0 || close <= open + 1) return null;
        var inner = line.Slice(open + 1, close - open - 1).Trim();
        var slash = inner.LastIndexOfAny('/', '\\');
        if (slash <= 0) return null;
        var file = inner.Slice(0, slash);
        var fileSlash = file.LastIndexOfAny('/', '\\');
        var folder = file.Slice(fileSlash + 1).Trim();
        return folder.Length > 0 ? folder.ToString() : null;
    }

    private RangeSceneState Snapshot() =>
        new(_lastSceneIsRange, _rangeLoadCount, _roundExitCount, _bound, _bindCount, _lastSceneIsCourse, _resumedRoundId, _loadedCourseName,
            _loadedCourseFolder);
}
