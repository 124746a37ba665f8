using System.Diagnostics;
using GspTools.Core.Services;
using static GspTools.Screen.NativeMethods;

namespace GspTools.Screen;

/// <summary>The simulator's main window: where it is on screen and what it shows.</summary>
public sealed class GsProWindow
{
    private GsProWindow(nint handle, int processId)
    {
        Handle = handle;
        ProcessId = processId;
    }

    public nint Handle { get; }
    public int ProcessId { get; }

    /// <summary>The running simulator's main window, or null when it has none.</summary>
    public static GsProWindow? Find(IGsProProcessDetector? detector = null)
    {
        using Process? process = (detector ?? new GsProProcessDetector()).GetProcess();
        if (process is null)
            return null;
        try
        {
            nint handle = process.MainWindowHandle;
            return handle != 0 && IsWindow(handle) ? new GsProWindow(handle, process.Id) : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The client area in screen pixels; null when the window is gone, minimised or empty.</summary>
    public (int Left, int Top, int Width, int Height)? ClientRectOnScreen()
    {
        if (!IsWindow(Handle) || IsIconic(Handle) || !GetClientRect(Handle, out Rect rect))
            return null;
        var origin = new Point();
        if (!ClientToScreen(Handle, ref origin))
            return null;
        int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
        return width > 0 && height > 0 ? (origin.X, origin.Y, width, height) : null;
    }

    public bool IsForeground => GetForegroundWindow() == Handle;

    public bool BringToFront() => SetForegroundWindow(Handle);

    /// <summary>
    /// Copies the client area off the screen. Null when there is no client area or another
    /// window is in front, since the copy would show that window instead.
    /// </summary>
    public ScreenFrame? Capture()
    {
        if (!IsForeground || ClientRectOnScreen() is not var (left, top, width, height))
            return null;

        nint screen = GetDC(0);
        nint memory = CreateCompatibleDC(screen);
        nint bitmap = CreateCompatibleBitmap(screen, width, height);
        nint old = SelectObject(memory, bitmap);
        try
        {
            if (!BitBlt(memory, 0, 0, width, height, screen, left, top, SrcCopy))
                return null;
            SelectObject(memory, old);
            var header = new BitmapInfoHeader
            {
                Size = System.Runtime.InteropServices.Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height, // negative: top row first
                Planes = 1,
                BitCount = 32,
            };
            var pixels = new byte[width * height * 4];
            return GetDIBits(memory, bitmap, 0, (uint)height, pixels, ref header, 0) == height
                ? new ScreenFrame(left, top, width, height, pixels)
                : null;
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>The simulator's file version, for the step log; "unknown build" when unreadable.</summary>
    public string Build()
    {
        try
        {
            using var process = Process.GetProcessById(ProcessId);
            return process.MainModule?.FileVersionInfo.FileVersion ?? "unknown build";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return "unknown build";
        }
    }
}
