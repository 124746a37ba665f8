/*
 * Holds one address string and raises PropertyChanged on every set, unchanged values included, so
 * a bound list row refreshes in place.
 */
using System.ComponentModel;

namespace WelmeTor.Models;

/// <summary>An editable row of the sharing email list.</summary>
public class EmailAddressItem : INotifyPropertyChanged
{
    public string Address
    {
        get => _address;
        set { _address = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Address))); }
    }
    private string _address = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;
}
