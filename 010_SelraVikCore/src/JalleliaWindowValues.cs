namespace SelraVik.Core;

/// <summary>
/// The window position, size and state kept in <c>ini/WindowValues.ini</c>.
/// </summary>
public sealed record JalleliaWindowValues(int Left, int Top, int Width, int Height, JalleliaWindowState State);
