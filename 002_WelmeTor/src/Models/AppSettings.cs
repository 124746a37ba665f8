/*
 * Root settings model that can hand out a copy with its machine-local values reset, and later put
 * those values back. StripLocalOnly clones the whole tree through a System.Text.Json round trip,
 * then walks public instance properties recursively, replacing each one marked LocalOnly with a
 * new instance of its type (a bool becomes false). RestoreLocalOnly walks the same shape and
 * copies marked values from a local instance onto a target.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Text.Json;

namespace WelmeTor.Models;

/// <summary>
/// Marker read by reflection in AppSettings; it has no behaviour of its own.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class LocalOnlyAttribute : Attribute { }

public class AppSettings
{
    public int Version { get; set; } = 1;
    public BrandingSettings General { get; set; } = new();
    public GameSetupSettings GameSetup { get; set; } = new();
    public SharingSettings Sharing { get; set; } = new();
    public ScreenshotSettings Screenshot { get; set; } = new();
    public VideoSettings Video { get; set; } = new();
    public ConnectionsSettings Connections { get; set; } = new();

    public static AppSettings StripLocalOnly(AppSettings source)
    {
        // The serialize and deserialize round trip makes a separate object graph, so resetting the
        // clone leaves the source untouched; properties marked JsonIgnore come back at their
        // defaults.
        var json = JsonSerializer.Serialize(source);
        var clone = JsonSerializer.Deserialize<AppSettings>(json)!;
        ResetLocalOnlyProperties(clone);
        return clone;
    }

    public static void RestoreLocalOnly(AppSettings target, AppSettings localSource)
    {
        CopyLocalOnlyProperties(target, localSource);
    }

    private static void ResetLocalOnlyProperties(object obj)
    {
        var props = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in props)
        {
            if (prop.GetCustomAttribute<LocalOnlyAttribute>() != null && prop.CanWrite)
            {
                // A new instance of the declared type replaces the value, so a bool property ends
                // up false.
                prop.SetValue(obj, Activator.CreateInstance(prop.PropertyType));
            }
            else if (IsNestedSettingsObject(prop))
            {
                // Descends into child settings objects such as Connections, then CloudStorage, to
                // reach marked properties at any depth.
                var value = prop.GetValue(obj);
                if (value != null)
                    ResetLocalOnlyProperties(value);
            }
        }
    }

    private static void CopyLocalOnlyProperties(object target, object source)
    {
        var props = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in props)
        {
            if (prop.GetCustomAttribute<LocalOnlyAttribute>() != null && prop.CanRead && prop.CanWrite)
            {
                // Assigns the source's value directly, so a reference-typed value is shared
                // between the two instances rather than copied.
                prop.SetValue(target, prop.GetValue(source));
            }
            else if (IsNestedSettingsObject(prop))
            {
                var targetValue = prop.GetValue(target);
                var sourceValue = prop.GetValue(source);
                // Recursion needs both sides present; if either child object is null, that branch
                // is skipped.
                if (targetValue != null && sourceValue != null)
                    CopyLocalOnlyProperties(targetValue, sourceValue);
            }
        }
    }

    /// <summary>
    /// Strings and anything enumerable, such as lists and dictionaries, are not walked, so a marked
    /// property inside a list element is never reached.
    /// </summary>
    private static bool IsNestedSettingsObject(PropertyInfo prop) =>
        prop.CanRead
        && prop.PropertyType.IsClass
        && prop.PropertyType != typeof(string)
        && !typeof(IEnumerable).IsAssignableFrom(prop.PropertyType);
}
