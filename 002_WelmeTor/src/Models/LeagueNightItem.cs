/*
 * Holds one league-night name and raises PropertyChanged on each set, unchanged values included,
 * so a bound row shows edits at once.
 */
using System.ComponentModel;

namespace WelmeTor.Models;

/// <summary>An editable row of the league-night list.</summary>
public class LeagueNightItem : INotifyPropertyChanged
{
    public string Name
    {
        get => _name;
        set { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
    }
    private string _name = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;
}
