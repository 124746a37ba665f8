namespace WelmeTor.Services;

/// <summary>
/// A remembered simulator screen: its role, its name, and the display it goes back onto.
/// </summary>
public sealed record AppModeScreen(string Role, string Name, DisplayRef? Display);
