/*
 * Collects course display names from each subfolder of a fixed directory that has a
 * coursedetails.txt, taking the text before the first pipe on its first line, trimmed, and returns
 * them sorted case-insensitively.
 */
using System.IO;
using System.Linq;

namespace WelmeTor.Services;

public static class GSProCourseService
{
    private const string CoursesRoot = @"C:\GSProV1\Core\GSP\Courses";

    public static List<string> LoadCourseNames()
    {
        var names = new List<string>();

        // A missing root returns an empty list rather than throwing.
        if (!Directory.Exists(CoursesRoot)) return names;

        foreach (var dir in Directory.GetDirectories(CoursesRoot))
        {
            var detailsFile = Path.Combine(dir, "coursedetails.txt");
            if (!File.Exists(detailsFile)) continue;

            try
            {
                var firstLine = System.IO.File.ReadLines(detailsFile).FirstOrDefault();
                if (firstLine is null) continue;

                var pipeIndex = firstLine.IndexOf('|');
                // For example "Pine Valley | 18 holes" yields "Pine Valley"; a line with no pipe
                // is used whole, and a blank result is skipped.
                var name = pipeIndex >= 0 ? firstLine[..pipeIndex].Trim() : firstLine.Trim();

                if (!string.IsNullOrEmpty(name))
                    names.Add(name);
            }
            catch { }
        }

        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }
}
