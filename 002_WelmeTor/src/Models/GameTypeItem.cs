/*
 * Holds a game type's name and two visibility flags, raising PropertyChanged on every set whether
 * or not the value changed.
 */
using System.ComponentModel;

namespace WelmeTor.Models;

/// <summary>An editable row of the game-type list.</summary>
public class GameTypeItem : INotifyPropertyChanged
{
    public string Name
    {
        get => _name;
        set { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
    }
    private string _name = string.Empty;

    public bool ShowCourse
    {
        get => _showCourse;
        set { _showCourse = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowCourse))); }
    }
    /// <summary>
    /// A new row shows the course choice by default but not the league-night choice.
    /// </summary>
    private bool _showCourse = true;

    public bool ShowLeagueNight
    {
        get => _showLeagueNight;
        set { _showLeagueNight = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowLeagueNight))); }
    }
    private bool _showLeagueNight;

    public event PropertyChangedEventHandler? PropertyChanged;
}
