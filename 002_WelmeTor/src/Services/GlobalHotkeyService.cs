/*
 * Registers system-wide key combinations against one window handle and turns WM_HOTKEY messages
 * reaching that window into the HotkeyPressed event. The first TryRegister attaches a message hook
 * to the window's HwndSource; later calls reuse that hook and only replace the stored handle. The
 * set of registered ids both filters incoming messages and decides what Unregister, UnregisterAll
 * and Dispose release.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace WelmeTor.Services;

/// <summary>
/// Registers and manages system-wide hotkeys using Win32 RegisterHotKey.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// Only ids in this set raise HotkeyPressed or reach UnregisterHotKey.
    /// </summary>
    private readonly HashSet<int> _registeredIds = new();
    /// <summary>
    /// The last handle passed to TryRegister; every UnregisterHotKey call uses it.
    /// </summary>
    private IntPtr _windowHandle;
    private HwndSource? _source;
    /// <summary>
    /// Keeps the hook to one attachment per service, made on the first handle registered.
    /// </summary>
    private bool _hookAdded;

    public GlobalHotkeyService() { }

    /// <summary>Win32 WM_HOTKEY message constant.</summary>
    private const int WM_HOTKEY = 0x0312;

    /// <summary>Hotkey ID for screenshot capture.</summary>
    public const int HOTKEY_ID_SCREENSHOT = 9000;

    /// <summary>Hotkey ID for video capture.</summary>
    public const int HOTKEY_ID_VIDEO = 9001;

    /// <summary>Hotkey ID for viewing the last capture.</summary>
    public const int HOTKEY_ID_VIEWLAST = 9002;

    /// <summary>Hotkey ID for staff capture.</summary>
    public const int HOTKEY_ID_STAFF = 9003;

    /// <summary>Raised on the UI thread when a registered hotkey is pressed. Parameter is the hotkey ID.</summary>
    public event Action<int>? HotkeyPressed;

    /// <summary>
    /// Registers a global hotkey. Throws on failure.
    /// </summary>
    public void Register(IntPtr windowHandle, int hotkeyId, uint modifiers, uint key)
    {
        // Delegates to TryRegister and turns a false result into an exception.
        if (!TryRegister(windowHandle, hotkeyId, modifiers, key, out int win32Error))
            throw new InvalidOperationException(
                $"Failed to register hotkey. It may be in use by another application.");
    }

    /// <summary>
    /// Registers a global hotkey and reports the Win32 result without throwing.
    /// </summary>
    public bool TryRegister(IntPtr windowHandle, int hotkeyId, uint modifiers, uint key, out int win32Error)
    {
        _windowHandle = windowHandle;

        if (!_hookAdded)
        {
            _source = HwndSource.FromHwnd(windowHandle);
            // A handle with no HwndSource gets no hook, so its hotkeys can register while this
            // class raises no event for them.
            _source?.AddHook(HwndHook);
            _hookAdded = true;
        }

        // Unregister first if re-registering with a different combo
        Unregister(hotkeyId);

        // On success the id is recorded; SetLastError on the import makes the failure code
        // readable just after a failure.
        if (RegisterHotKey(windowHandle, hotkeyId, modifiers, key))
        {
            _registeredIds.Add(hotkeyId);
            win32Error = 0;
            return true;
        }

        win32Error = Marshal.GetLastWin32Error();
        return false;
    }

    /// <summary>Unregisters a specific hotkey.</summary>
    public void Unregister(int hotkeyId)
    {
        // Remove returns false for ids never registered here, so unknown ids make no Win32 call.
        if (_registeredIds.Remove(hotkeyId))
        {
            UnregisterHotKey(_windowHandle, hotkeyId);
        }
    }

    /// <summary>Unregisters all hotkeys registered by this service.</summary>
    public void UnregisterAll()
    {
        foreach (var id in _registeredIds)
        {
            UnregisterHotKey(_windowHandle, id);
        }
        // The set is cleared only after the loop, because it cannot change while it is being
        // enumerated.
        _registeredIds.Clear();
    }

    /// <summary>Modifier: no modifiers.</summary>
    public const uint MOD_NONE = 0x0000;
    /// <summary>Modifier: Alt key.</summary>
    public const uint MOD_ALT = 0x0001;
    /// <summary>Modifier: Ctrl key.</summary>
    public const uint MOD_CONTROL = 0x0002;
    /// <summary>Modifier: Shift key.</summary>
    public const uint MOD_SHIFT = 0x0004;
    /// <summary>Modifier: Win key.</summary>
    public const uint MOD_WIN = 0x0008;

    /// <summary>
    /// Window procedure hook that intercepts WM_HOTKEY messages.
    /// </summary>
    private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            // wParam carries the id that was given to RegisterHotKey.
            int id = wParam.ToInt32();
            if (_registeredIds.Contains(id))
            {
                HotkeyPressed?.Invoke(id);
                // Only our ids are marked handled, so other hotkey messages on the same window
                // pass on.
                handled = true;
            }
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();

        // A second Dispose finds the set empty and _hookAdded false, so it does nothing.
        if (_hookAdded)
        {
            _source?.RemoveHook(HwndHook);
            _hookAdded = false;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
