using System.Windows.Forms;

namespace WelmeTor.Models;

/// <summary>A global hotkey — a set of modifier keys plus one terminal key.
/// Serialized as <c>{ "modifiers": ["ctrl", "shift"], "key": "F5" }</c>.
/// <see cref="ToWin32"/> maps the JSON form onto Win32 RegisterHotKey so
/// the customer rebinds by editing JSON; the Windows.Forms.Keys enum is the
/// parser key set, so any key with a name is bindable without a hand-rolled
/// lookup table.</summary>
public class HotkeyBinding
{
    public List<string> Modifiers { get; set; } = new();
    public string Key { get; set; } = "";

    // Win32 MOD_* constants (winuser.h).
    private const uint ModAlt     = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift   = 0x0004;
    private const uint ModWin     = 0x0008;

    public (uint Modifiers, uint Vk)? ToWin32()
    {
        if (!System.Enum.TryParse<Keys>(Key, ignoreCase: true, out var keys) || keys == Keys.None)
            return null;

        uint mod = 0;
        foreach (var m in Modifiers)
        {
            switch (m.Trim().ToLowerInvariant())
            {
                case "ctrl":
                case "control": mod |= ModControl; break;
                case "shift":   mod |= ModShift;   break;
                case "alt":     mod |= ModAlt;     break;
                case "win":
                case "windows": mod |= ModWin;     break;
                default:        return null;
            }
        }
        if (mod == 0) return null; // RegisterHotKey requires at least one modifier

        return (mod, (uint)keys);
    }
}
