using System.Collections.ObjectModel;

namespace CourseTools.Pipeline.Generated
{
    #pragma warning disable // Disable all warnings

    /// <summary>A coordinate tuple, written as a JSON array: [x, z] or [x, y, z].</summary>
    public partial class Position : Collection<double>
    {
    }

    /// <summary>Constants of the viewer schema (none are used).</summary>
    public static partial class Constants
    {
    }
}
