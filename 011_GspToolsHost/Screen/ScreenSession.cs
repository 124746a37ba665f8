using System.Runtime.InteropServices;
using static GspTools.Screen.NativeMethods;

namespace GspTools.Screen;

/// <summary>
/// The mouse and keyboard while a drive runs: clicks and keys go to the simulator, and the
/// cursor can be put back where the host had it.
/// </summary>
public sealed class ScreenSession
{
    private readonly Point _home;
    private readonly bool _hasHome;

    internal ScreenSession()
    {
        _hasHome = GetCursorPos(out _home);
    }

    /// <summary>Puts the cursor back where it was when the session began.</summary>
    public void RestoreCursor()
    {
        if (_hasHome)
            SetCursorPos(_home.X, _home.Y);
    }

    internal void Click(ScreenFrame frame, TextLine line)
    {
        SetCursorPos(frame.Left + line.CenterX, frame.Top + line.CenterY);
        Send(
            new Input { Type = InputMouse, Mouse = new MouseInput { Flags = MouseLeftDown } },
            new Input { Type = InputMouse, Mouse = new MouseInput { Flags = MouseLeftUp } });
    }

    internal void PressEscape() =>
        Send(
            new Input { Type = InputKeyboard, Keyboard = new KeybdInput { Vk = VkEscape } },
            new Input { Type = InputKeyboard, Keyboard = new KeybdInput { Vk = VkEscape, Flags = KeyUp } });

    private static void Send(params Input[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new InvalidOperationException($"input was refused (error {Marshal.GetLastWin32Error()})");
    }
}
