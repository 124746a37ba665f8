using System.Text.Json;
using WelmeTor.Models;
using WelmeTor.Services.Projector;

namespace WelmeTor.Services;

/// <summary>
/// Carries out one <see cref="ProjectorLocalConfigRules"/> action on the projector.json
/// override and reports the file as it stands afterwards.
/// </summary>
public static class ProjectorLocalConfigFile
{
    public static ProjectorLocalConfigOutcome Execute(string action, string? configJson, string path)
    {
        var before = Stat(path);
        string? error = null, errorKind = null;
        try
        {
            switch (action)
            {
                case ProjectorLocalConfigRules.Write:
                    if (string.IsNullOrWhiteSpace(configJson))
                    {
                        (error, errorKind) = ("no config was sent to write", "missing_config");
                        break;
                    }
                    try
                    {
                        if (JsonSerializer.Deserialize<ProjectorOptions>(configJson, ProjectorLocalConfigRules.ReadOptions) is null)
                            (error, errorKind) = ("the config is empty", "invalid_config");
                    }
                    catch (JsonException ex)
                    {
                        (error, errorKind) = (ex.Message, "invalid_config");
                    }
                    if (error != null) break;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var temp = path + ".tmp";
                    File.WriteAllText(temp, configJson);
                    File.Move(temp, path, overwrite: true);
                    break;
                case ProjectorLocalConfigRules.Delete:
                    if (File.Exists(path)) File.Delete(path);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            (error, errorKind) = (ex.Message, "io");
        }

        var after = Stat(path);
        return new ProjectorLocalConfigOutcome(error == null, error, errorKind, after.Exists, after.Content,
            after.ParseError, after.ModifiedAtUtc, after.SizeBytes, before != after);
    }

    private static (bool Exists, string? Content, string? ParseError, DateTime? ModifiedAtUtc, long? SizeBytes) Stat(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return (false, null, null, null, null);
        string? content = null, parseError = null;
        try
        {
            content = File.ReadAllText(path);
            JsonSerializer.Deserialize<ProjectorOptions>(content, ProjectorLocalConfigRules.ReadOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            parseError = ex.Message;
        }
        return (true, content, parseError, info.LastWriteTimeUtc, info.Length);
    }
}
