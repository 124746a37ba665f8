namespace SelraVik.Core;

/// <summary>The state a launcher window is stored and restored in.</summary>
public enum JalleliaWindowState
{
    Normal = 0,
    Minimized = 1,
    Maximized = 2,
}
