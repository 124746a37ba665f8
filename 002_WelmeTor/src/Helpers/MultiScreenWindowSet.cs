using System.Windows;
using Forms = System.Windows.Forms;

namespace WelmeTor.Helpers;

/// <summary>
/// One window per connected screen showing the same thing; the first screen's window leads.
/// Closing any one closes the set.
/// </summary>
public sealed class MultiScreenWindowSet<T> where T : Window
{
    private readonly List<T> _windows = new();
    private bool _closing;
    private bool _closedRaised;

    private MultiScreenWindowSet() { }

    /// <summary>The primary screen's window, or the first one still open; null once all are closed.</summary>
    public T? Lead => _windows.FirstOrDefault();

    /// <summary>Raised once, when the set has closed.</summary>
    public event Action? Closed;

    public static MultiScreenWindowSet<T> Open(Func<Forms.Screen, T> create, Action<T, Forms.Screen> show)
    {
        var set = new MultiScreenWindowSet<T>();
        var screens = Forms.Screen.AllScreens.OrderByDescending(s => s.Primary).ToList();
        foreach (var screen in screens)
        {
            var window = create(screen);
            set._windows.Add(window);
            window.Closed += (_, _) => set.OnWindowClosed(window);
        }
        for (int i = 0; i < screens.Count; i++) show(set._windows[i], screens[i]);
        return set;
    }

    public void ForEach(Action<T> action)
    {
        foreach (var window in _windows.ToList()) action(window);
    }

    public void CloseAll()
    {
        if (_closing) return;
        _closing = true;
        foreach (var window in _windows.ToList()) window.Close();
    }

    private void OnWindowClosed(T window)
    {
        _windows.Remove(window);
        CloseAll();
        if (_windows.Count == 0 && !_closedRaised)
        {
            _closedRaised = true;
            Closed?.Invoke();
        }
    }
}
