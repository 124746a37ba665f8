/*
 * Saves the public instance fields of GameSettings' Game_s and Graphics_s sections as named JSON
 * profiles in one directory, and later lists, diffs, applies or deletes those profiles. Fields are
 * read and written by reflection and keyed by field name, so a profile holds whatever public
 * fields the section types had when it was saved. Loaded values come back as JSON data and are
 * turned into each field's type by FieldValueConverter before they are compared or assigned.
 * Applying a profile snapshots both sections first and writes the snapshot back if any assignment
 * throws.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using GspTools.Core.Models;

namespace GspTools.Core.Services;

public partial class ProfileService : IProfileService
{
    /// <summary>
    /// When writing, null-valued properties of the profile, such as a missing description, are left
    /// out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _profilesDir;

    public ProfileService(string profilesDirectory)
    {
        _profilesDir = profilesDirectory;
    }

    public void SaveProfile(GameSettings settings, string name, string? description = null)
    {
        // The directory is created on demand, and an existing profile with the same sanitized name
        // is overwritten without warning.
        Directory.CreateDirectory(_profilesDir);

        var profile = new SettingsProfile
        {
            Name = name,
            Description = description,
            Date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            GameSettings = ExtractFields(settings.Game_s),
            GraphicsSettings = ExtractFields(settings.Graphics_s)
        };

        var json = JsonSerializer.Serialize(profile, JsonOptions);
        File.WriteAllText(GetProfilePath(name), json);
    }

    public SettingsProfile LoadProfile(string name)
    {
        var path = GetProfilePath(name);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Profile '{name}' not found.", path);

        var json = File.ReadAllText(path);
        // With a plain object value type, System.Text.Json gives each dictionary value back as a
        // JsonElement, which is why Diff and Apply convert values before using them.
        return JsonSerializer.Deserialize<SettingsProfile>(json, JsonOptions)
            ?? throw new InvalidOperationException($"Failed to deserialize profile '{name}'.");
    }

    public IReadOnlyList<ProfileSummary> ListProfiles()
    {
        if (!Directory.Exists(_profilesDir))
            return Array.Empty<ProfileSummary>();

        var summaries = new List<ProfileSummary>();
        foreach (var file in Directory.GetFiles(_profilesDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var profile = JsonSerializer.Deserialize<SettingsProfile>(json, JsonOptions);
                if (profile is not null)
                {
                    var fieldCount = profile.GameSettings.Count + profile.GraphicsSettings.Count;
                    var date = DateTime.TryParse(profile.Date, out var d) ? d : File.GetLastWriteTime(file);
                    // The name shown comes from inside the JSON, not from the file name, so a file
                    // that was renamed or sanitized still lists under its saved name.
                    summaries.Add(new ProfileSummary(profile.Name, profile.Description, date, fieldCount));
                }
            }
            catch { }
        }

        return summaries;
    }

    public IReadOnlyList<FieldDiff> DiffProfile(GameSettings settings, string profileName)
    {
        var profile = LoadProfile(profileName);
        var diffs = new List<FieldDiff>();

        // Only fields present both on the current section type and in the profile are compared;
        // profile keys with no matching field, and fields the profile lacks, produce no entry.
        DiffSection(settings.Game_s, profile.GameSettings, "Game_s", diffs);
        DiffSection(settings.Graphics_s, profile.GraphicsSettings, "Graphics_s", diffs);

        return diffs;
    }

    public void ApplyProfile(GameSettings settings, string profileName, IEnumerable<string>? onlyFields = null)
    {
        var profile = LoadProfile(profileName);
        // The filter accepts either "Game_s.Field" or a bare "Field"; a bare name matches in both
        // sections.
        var filter = onlyFields is not null ? onlyFields.ToHashSet() : null;

        // Snapshot current fields so a mid-apply failure (bad profile
        // value, converter exception) doesn't leave the in-memory
        // settings half-updated.
        var gameBefore = ExtractFields(settings.Game_s);
        var graphicsBefore = ExtractFields(settings.Graphics_s);

        try
        {
            // LoadProfile runs before the snapshot, so a missing or unreadable profile throws
            // before any field is touched.
            ApplySection(settings.Game_s, profile.GameSettings, "Game_s", filter);
            ApplySection(settings.Graphics_s, profile.GraphicsSettings, "Graphics_s", filter);
        }
        catch
        {
            RestoreFields(settings.Game_s, gameBefore);
            RestoreFields(settings.Graphics_s, graphicsBefore);
            throw;
        }
    }

    private static void RestoreFields(object target, Dictionary<string, object?> snapshot)
    {
        var fields = target.GetType()
            .GetFields(BindingFlags.Public | BindingFlags.Instance);
        foreach (var field in fields)
        {
            // Fields missing from the snapshot are left as they are; the snapshot comes from the
            // same type, so in practice every field is listed.
            if (snapshot.TryGetValue(field.Name, out var value))
                field.SetValue(target, value);
        }
    }

    public void DeleteProfile(string name)
    {
        var path = GetProfilePath(name);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Profile '{name}' not found.", path);
        File.Delete(path);
    }

    private string GetProfilePath(string name)
    {
        // Every character outside letters, digits, underscore, hyphen and dot becomes an
        // underscore, so "My Profile!" maps to My_Profile_.json; different names can therefore
        // share one file.
        var safeName = SanitizeFileName().Replace(name, "_");
        return Path.Combine(_profilesDir, $"{safeName}.json");
    }

    [GeneratedRegex(@"[^a-zA-Z0-9_\-.]")]
    private static partial Regex SanitizeFileName();

    private static Dictionary<string, object?> ExtractFields(object obj)
    {
        var fields = new Dictionary<string, object?>();
        var fieldInfos = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

        foreach (var field in fieldInfos)
        {
            var value = field.GetValue(obj);
            fields[field.Name] = value;
        }

        return fields;
    }

    private static void DiffSection(object current, Dictionary<string, object?> profileFields, string section, List<FieldDiff> diffs)
    {
        var fieldInfos = current.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

        foreach (var field in fieldInfos)
        {
            if (!profileFields.TryGetValue(field.Name, out var profileValue))
                continue;

            var currentValue = field.GetValue(current);

            // The profile value is converted to the field's type first, because the raw JSON value
            // would never equal the live value.
            if (!ValuesEqual(currentValue, profileValue, field.FieldType))
            {
                diffs.Add(new FieldDiff(section, field.Name, currentValue, profileValue));
            }
        }
    }

    private static void ApplySection(object target, Dictionary<string, object?> profileFields, string section, HashSet<string>? filter)
    {
        var fieldInfos = target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

        foreach (var field in fieldInfos)
        {
            if (!profileFields.TryGetValue(field.Name, out var profileValue))
                continue;

            var fullName = $"{section}.{field.Name}";
            if (filter is not null && !filter.Contains(fullName) && !filter.Contains(field.Name))
                continue;

            var converted = ConvertJsonValue(profileValue, field.FieldType);
            // A conversion failure here throws out of ApplySection, which makes ApplyProfile
            // restore both sections.
            field.SetValue(target, converted);
        }
    }

    private static bool ValuesEqual(object? current, object? profile, Type fieldType)
    {
        if (current is null && profile is null) return true;
        if (current is null || profile is null) return false;

        var converted = ConvertJsonValue(profile, fieldType);
        return current.Equals(converted);
    }

    private static object? ConvertJsonValue(object? value, Type targetType)
    {
        return FieldValueConverter.Convert(value, targetType);
    }
}
