/*
 * Stores the console window's size and page as JSON in the settings directory and reads them back.
 * Load and Save both catch every exception and log it. A missing, corrupt or unwritable file
 * therefore leaves the window at all-null defaults instead of stopping the console.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
///     The size and page of the shop console window, so it reopens the way
///     it was left.
/// </summary>
public sealed record ConsoleWindowState(double? Width = null, double? Height = null, string? Page = null);

public static class ConsoleWindowStore
{
    private const string FileName = "console-window.json";

    private static string FilePath => Path.Combine(AppConfigurationService.SettingsDir, FileName);

    public static ConsoleWindowState Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which is also replaced
            // with an empty state.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ConsoleWindowState>(File.ReadAllText(FilePath)) ??
                  new ConsoleWindowState()
                : new ConsoleWindowState();
        }
        catch (Exception ex)
        {
            App.Log("Console", "the console's remembered size could not be read: " + ex.Message);
            return new ConsoleWindowState();
        }
    }

    public static void Save(ConsoleWindowState state)
    {
        try
        {
            // WriteAllText fails when the folder is absent, so the directory is created first. The
            // call does nothing if it already exists.
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
        catch (Exception ex)
        {
            App.Log("Console", "the console's size could not be remembered: " + ex.Message);
        }
    }
}
