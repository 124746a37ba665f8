using System.Runtime.InteropServices;
using GspTools.Screen;

namespace WelmeTor.Services;

/// <summary>
/// Presses GSPro's own keyboard shortcuts for it: GSPro is brought to the front and the key
/// is sent as real input. Putting mode is one toggle key in GSPro, so entering and leaving
/// send the same key; <see cref="PuttingModeCoordinator"/> keeps track of which it asked for.
/// </summary>
public static class GsProKeySender
{
    public enum SendResult
    {
        Sent,
        NotRunning,
        NotFocused,
        Refused,
    }

    /// <summary>GSPro's putting-mode toggle, the U key.</summary>
    private const ushort VkPuttingToggle = 0x55;

    public static SendResult EnterPuttingMode() => PressKey(VkPuttingToggle);

    public static SendResult LeavePuttingMode() => PressKey(VkPuttingToggle);

    private static SendResult PressKey(ushort vk)
    {
        try
        {
            var window = GsProWindow.Find();
            if (window is null) return SendResult.NotRunning;
            if (!window.IsForeground && !window.BringToFront()) return SendResult.NotFocused;

            var inputs = new[]
            {
                new Input { Type = InputKeyboard, Keyboard = new KeybdInput { Vk = vk } },
                new Input { Type = InputKeyboard, Keyboard = new KeybdInput { Vk = vk, Flags = KeyUp } },
            };
            return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length
                ? SendResult.Sent
                : SendResult.Refused;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return SendResult.Refused;
        }
    }

    private const uint InputKeyboard = 1;
    private const uint KeyUp = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        // The union is sized by its largest member, the mouse input (32 bytes on x64).
        [FieldOffset(8)] public KeybdInput Keyboard;
        [FieldOffset(8)] private MouseInputSpace _mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputSpace
    {
        public int Dx, Dy;
        public uint Data, Flags, Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
