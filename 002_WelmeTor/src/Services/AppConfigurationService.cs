using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelmeTor.Models;
using GspTools.Host;
using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>Settings location (%APPDATA%\WelmeTor) and access to the live settings.</summary>
public static class AppConfigurationService
{
    public static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WelmeTor");

    /// <summary>DTO version. Bump when we <c>REMOVE</c> a field; additive
    /// changes don't need a bump.</summary>
    public const int SettingsVersion = 14;

    /// <summary>The app's version. Read from this assembly at runtime, so
    /// <c>dotnet build</c> — which stamps this assembly's version — is the
    /// one source of truth.</summary>
    public static string AppVersion { get; } =
        typeof(AppConfigurationService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    private static App CurrentApp => (App)System.Windows.Application.Current;


    /// <summary>Returns the live settings the app works from. Returns an
    /// empty model when no settings are loaded.</summary>
    public static AppConfiguration GetSettings() =>
        CurrentApp.CurrentSettings ?? new AppConfiguration();


}
