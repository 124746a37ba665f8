/*
 * Declares the user32 FindWindow call used to detect the taskbar window.
 */
using System.Runtime.InteropServices;

internal static class ShellNative
{
    [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
    public static extern nint FindWindow(string className, string windowName);
}
