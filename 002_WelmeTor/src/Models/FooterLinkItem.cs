/*
 * Defines a footer link as a bindable item that notifies on each change, plus a plain options
 * shape with the same two fields for configuration.
 */
using System.ComponentModel;

namespace WelmeTor.Models;

public class FooterLinkItem : INotifyPropertyChanged
{
    public string Name
    {
        get => _name;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        set { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
    }
    private string _name = string.Empty;

    public string Url
    {
        get => _url;
        set { _url = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Url))); }
    }
    private string _url = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;
}

public class FooterLinkOptions
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
