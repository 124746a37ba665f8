using System.Drawing;
using GspTools.Core.Configuration;
using SelraVik.Core;

namespace WelmeTor.Services.Display
{
    /// <summary>
    /// Where to put a tool window — the target display, its work area in that
    /// display's own coordinates, and the scales used to size it.
    ///
    /// <see cref="Scale"/> is the TARGET display's own DPI scale.
    /// <see cref="SystemScale"/> is the system DPI scale. <see cref="DisplayScales"/>
    /// lists the DPI scale of every display that could be read.
    ///
    /// Pure data carrier; the values are computed by the static helpers on
    /// <see cref="DisplayPlacementResolver"/>.
    /// </summary>
    /// <param name="AllBounds">Every connected display's bounds — the space the
    /// target's identity coordinates live in.</param>
    /// <param name="Rule">How the target display was matched on this machine — for
    /// the operator log, so a placement mistake is diagnosable from the log.</param>
    /// <param name="DisplayScales">Every display's DPI scale, or null when not
    /// measured.</param>
    public sealed record DisplayPlacementTarget(
        LogicalDisplayInfo Display,
        Rectangle WorkingArea,
        double Scale,
        IReadOnlyList<Rectangle> AllBounds,
        DisplayMatchRule Rule,
        double SystemScale = 1.0,
        IReadOnlyList<double>? DisplayScales = null)
    {
        /// <summary>
        /// Every scale a window could end up under — every display's DPI scale
        /// together with the system scale, without duplicates.
        /// </summary>
        public IReadOnlyList<double> LauncherScales
            => (DisplayScales ?? Array.Empty<double>()).Append(SystemScale).Distinct().ToList();
    }

    /// <summary>
    /// Resolves the target display's work area, DPI, and identity coordinates
    /// through Windows. The work-area and DPI reads are injectable.
    /// </summary>
    public static class DisplayPlacementResolver
    {
        /// <summary>
        /// Resolves a tool's saved display against the given topology and attaches
        /// the metrics read through <paramref name="metrics"/>. The decision itself
        /// is <c>DisplaySourceResolver.Resolve</c>; a match by monitor model alone
        /// that hits more than one display is refused as ambiguous. Null, with
        /// <paramref name="reason"/> set, when no usable target exists.
        /// </summary>
        public static DisplayPlacementTarget? Resolve(
            IReadOnlyList<string> savedStableIds,
            string? savedDeviceName,
            string? savedFriendlyName,
            IReadOnlyList<LogicalDisplayInfo> topology,
            Func<LogicalDisplayInfo, (Rectangle WorkArea, double Scale)?> metrics,
            out string reason)
        {
            if (topology.Count == 0)
            {
                reason = "no displays in the topology";
                return null;
            }
            var resolution = DisplaySourceResolver.Resolve(savedStableIds, savedDeviceName, savedFriendlyName, topology);
            if (resolution.Rule == default(DisplayMatchRule))
            {
                reason = "target display is not connected";
                return null;
            }
            if (resolution.Rule == DisplayMatchRule.FriendlyName
                && resolution.Candidates.Select(c => c.DeviceName)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            {
                reason = $"target matched {resolution.Candidates.Count} displays by monitor model only";
                return null;
            }
            var display = resolution.Candidates[0];
            if (display.Bounds.Width <= 0 || display.Bounds.Height <= 0)
            {
                reason = display.DeviceName + " has no bounds";
                return null;
            }
            var measured = metrics(display);
            if (measured is not { } live
                || live.WorkArea.Width <= 0 || live.WorkArea.Height <= 0 || live.Scale <= 0)
            {
                reason = display.DeviceName + ": work area or scale unavailable";
                return null;
            }
            reason = "";
            return new DisplayPlacementTarget(display, live.WorkArea, live.Scale,
                topology.Select(d => d.Bounds).ToList(), resolution.Rule);
        }

        /// <summary>
        /// Resolve against an INJECTED topology with the live work-area and DPI reads.
        /// </summary>
        public static DisplayPlacementTarget? ResolveIn(
            IReadOnlyList<LogicalDisplayInfo> topology,
            IReadOnlyList<string> savedStableIds,
            string? savedDeviceName,
            string? savedFriendlyName,
            out string reason)
            => Resolve(savedStableIds, savedDeviceName, savedFriendlyName, topology,
                LiveMetrics, out reason);

        public static DisplayPlacementTarget? ResolveLive(
            IReadOnlyList<string> savedStableIds,
            string? savedDeviceName,
            string? savedFriendlyName,
            out string reason)
        {
            var placed = Resolve(savedStableIds, savedDeviceName, savedFriendlyName,
                DisplayIdentityService.GetCurrentTopology(), LiveMetrics, out reason);
            return placed is null ? null : placed with
            {
                SystemScale = LiveSystemScale(),
                DisplayScales = DisplayIdentityService.GetCurrentTopology()
                    .Select(LiveDpi).Where(d => d.HasValue)
                    .Select(d => d!.Value / 96.0).Distinct().ToList()
            };
        }

        /// <summary>The system DPI as a scale factor. 1.0 when the DPI reads as
        /// zero or cannot be read at all.
        /// </summary>
        public static double LiveSystemScale()
        {
            try { var s = GetDpiForSystem(); return s > 0 ? s / 96.0 : 1.0; }
            catch { return 1.0; }
        }

        /// <summary>
        /// GSP's Unity Monitor index for an already-resolved target.
        /// </summary>
        public static int? GsproMonitorIndex(DisplayPlacementTarget target)
            => GspTools.Core.Configuration.UnityScreenSelector.IndexOf(
                target.AllBounds, target.Display.Bounds);

        /// <summary>
        /// The Jallelia tool window for a target display — placed in the target's
        /// work area with the given normal size and maximized state, at the
        /// target's system scale.
        /// </summary>
        public static SelraVik.Core.JalleliaWindowValues JalleliaWindow(
            DisplayPlacementTarget target, Size normalSize, bool maximized)
            => JalleliaWindowPlacement.Place(
                target.WorkingArea, normalSize, maximized, target.SystemScale);

        /// <summary>Live work area + DPI scale for one logical display — the
        /// Windows view of the display the store identity resolved to.</summary>
        private static (Rectangle WorkArea, double Scale)? LiveMetrics(LogicalDisplayInfo display)
        {
            try
            {
                var screen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s =>
                    string.Equals(s.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase));
                if (screen == null) return null;
                var dpi = LiveDpi(display);
                if (dpi is null) return null;
                return (screen.WorkingArea, dpi.Value / 96.0);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>One display's live DPI — read with <c>GetDpiForMonitor</c> on the
        /// monitor containing the middle of the display's bounds. Null when no
        /// monitor contains that point or the DPI cannot be read.</summary>
        public static uint? LiveDpi(LogicalDisplayInfo display)
        {
            try
            {
                var point = new POINT
                {
                    X = display.Bounds.Left + display.Bounds.Width / 2,
                    Y = display.Bounds.Top + display.Bounds.Height / 2
                };
                // MONITOR_DEFAULTTONULL: a center in no monitor reads as null rather
                // than borrowing another display's DPI.
                var monitor = MonitorFromPoint(point, 0);
                if (monitor == IntPtr.Zero) return null;
                return GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 && dpiX > 0
                    ? dpiX : null;
            }
            catch { return null; }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);
        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
        private const int MDT_EFFECTIVE_DPI = 0;
        private const uint MONITOR_DEFAULTTONULL = 0;
    }
}
