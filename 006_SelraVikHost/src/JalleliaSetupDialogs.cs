using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SelraVik.Host;

/// <summary>
/// Answers the dialogs that vendor setup and launcher processes raise, by pressing each dialog's
/// first button.
/// </summary>
public static class JalleliaSetupDialogs
{
    private const uint WmCommand = 0x0111;
    private const uint SmtoAbortIfHung = 0x0002;

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern int GetDlgCtrlID(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// One sweep: press the first button of every dialog (<c>#32770</c>) owned by a process whose
    /// name starts with <paramref name="processNamePrefix"/>, and return what was pressed.
    /// Dialogs with no button at all are left alone and reported once.
    /// </summary>
    public static IReadOnlyList<string> AnswerAll(string processNamePrefix)
    {
        HashSet<int> pids;
        var answered = new List<string>();
        try
        {
            pids = Process.GetProcesses()
                .Where(p => SafeName(p).StartsWith(processNamePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Id)
                .ToHashSet();
        }
        catch { return answered; }
        if (pids.Count == 0) return answered;

        var dialogs = new List<IntPtr>();
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var pid);
            if (pids.Contains((int)pid) && ClassName(h) == "#32770") dialogs.Add(h);
            return true;
        }, IntPtr.Zero);

        foreach (var dialog in dialogs)
        {
            var statics = new List<string>();
            var button = IntPtr.Zero;
            var buttonId = 0;
            var buttonText = "";
            EnumChildWindows(dialog, (h, _) =>
            {
                var cls = ClassName(h);
                var text = WindowText(h);
                if (cls == "Static" && text.Length > 0) statics.Add(text);
                if (cls == "Button" && button == IntPtr.Zero) { button = h; buttonId = GetDlgCtrlID(h); buttonText = text; }
                return true;
            }, IntPtr.Zero);

            var body = string.Join(" ", statics);
            if (button != IntPtr.Zero)
            {
                SendMessageTimeout(dialog, WmCommand, new IntPtr(buttonId), button, SmtoAbortIfHung, 5000, out _);
                answered.Add($"pressed '{buttonText}' (id {buttonId}) on: \"{body}\"");
            }
            else
            {
                // A button-less dialog is reported only once per window. Say it once.
                var key = $"no-button:{dialog}";
                if (Seen.Add(key)) answered.Add($"left a button-less dialog alone: \"{body}\"");
            }
        }
        return answered;
    }

    private static readonly HashSet<string> Seen = new(StringComparer.Ordinal);

    private static string SafeName(Process p) { try { return p.ProcessName; } catch { return ""; } }
    private static string ClassName(IntPtr h) { var sb = new StringBuilder(256); GetClassName(h, sb, sb.Capacity); return sb.ToString(); }
    private static string WindowText(IntPtr h) { var sb = new StringBuilder(1024); GetWindowText(h, sb, sb.Capacity); return sb.ToString(); }

    private delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
}
