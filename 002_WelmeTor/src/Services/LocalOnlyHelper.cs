/*
 * Defines an inheritable attached bool property, IsLocalOnly, defaulting to false, so a value set
 * on an element carries down to its descendants unless they set their own.
 */
using System.Windows;

namespace WelmeTor.Services;

public static class LocalOnlyHelper
{
    public static readonly DependencyProperty IsLocalOnlyProperty =
        DependencyProperty.RegisterAttached("IsLocalOnly", typeof(bool), typeof(LocalOnlyHelper),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetIsLocalOnly(DependencyObject element, bool value) =>
        element.SetValue(IsLocalOnlyProperty, value);

    public static bool GetIsLocalOnly(DependencyObject element) =>
        (bool)element.GetValue(IsLocalOnlyProperty);
}
