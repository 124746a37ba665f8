using System.Drawing;

namespace WelmeTor.Services.Display
{
    /// <summary>
    /// Ties a capture output index and its bounds to the logical Windows device
    /// and the stable monitor ids seen on it.
    /// </summary>
    public sealed record DisplayTopologyBinding(
        int OutputIndex,
        Rectangle Bounds,
        string LogicalDeviceName,
        IReadOnlyList<string> StableIds)
    {
        /// <summary>True when both bindings capture the same output: same index,
        /// same bounds and the same device name (case-insensitive). Stable ids are
        /// not compared.</summary>
        public bool SameCaptureTarget(DisplayTopologyBinding other)
            => other != null
               && OutputIndex == other.OutputIndex
               && Bounds == other.Bounds
               && string.Equals(LogicalDeviceName, other.LogicalDeviceName, StringComparison.OrdinalIgnoreCase);
    }
}
