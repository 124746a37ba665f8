/*
 * Declares vendor logo kinds, chip sizes, and ISettingsTab, which loads an AppConfiguration into a
 * tab.
 */
using System.Windows;
using WelmeTor.Models;
using Image = System.Windows.Controls.Image;

namespace WelmeTor.Controls;

public enum VendorLogoKind
{
    Gspro,
    Jallelia,
    JalleliaMark,
}

public interface ISettingsTab
{
    void LoadSettings(AppConfiguration settings);
}

public enum ChipSize
{
    Large,
    Small,
}
