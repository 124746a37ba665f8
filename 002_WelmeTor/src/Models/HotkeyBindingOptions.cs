namespace WelmeTor.Models;

public class HotkeyBindingOptions
{
    public HotkeyBinding? Screenshot { get; set; }
    public HotkeyBinding? Video      { get; set; }
    public HotkeyBinding? ViewLast   { get; set; }
    /// <summary>"Send Message to Staff" — opens the chat panel from a hotkey
    /// so players can reach the staff without clicking the footer link.
    /// Optional. (v1.4.78.)</summary>
    public HotkeyBinding? Staff      { get; set; }
}
