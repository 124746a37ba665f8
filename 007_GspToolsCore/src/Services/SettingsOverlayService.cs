using System.Reflection;

using GspTools.Core.Models;
using GspTools.Core.Validation;

namespace GspTools.Core.Services;

/// <summary>
/// Applies schema-described values onto a loaded <see cref="GameSettings"/>. This is the single place that maps an
/// API field key (e.g. <c>MinStroke_s</c>) to its field on the typed model, driven by the field-metadata schema,
/// so callers never hand-copy payload keys onto the model.
///
/// Each requested field is resolved against the schema: keys the schema doesn't know are skipped as unknown, and
/// keys it marks <c>managed: false</c> are skipped by design. Values are coerced to the model's declared type and
/// validated against the same schema before being written.
/// </summary>
public class SettingsOverlayService
{
    private readonly FieldMetadataProvider _metadata;
    private readonly SettingsValidator _validator;

    public SettingsOverlayService(FieldMetadataProvider? metadata = null)
    {
        _metadata = metadata ?? FieldMetadataProvider.Instance;
        _validator = new SettingsValidator(_metadata);
    }

    /// <summary>
    /// Schema version this service is working from.
    /// </summary>
    public int SchemaVersion => _metadata.SchemaVersion;

    /// <param name="settings">The loaded settings. Fields are written in place; nothing else is touched.</param>
    /// <param name="fields">API field key → raw value (as it appears in a launcher payload).</param>
    public OverlayResult ApplyGameData(GameSettings settings, IReadOnlyDictionary<string, object> fields) =>
        ApplySection(settings.Game_s, fields, _metadata.GetField);

    public OverlayResult ApplyGraphicsData(GameSettings settings, IReadOnlyDictionary<string, object> fields) =>
        ApplySection(settings.Graphics_s, fields, _metadata.GetGraphicsField);

    private OverlayResult ApplySection(
        object target,
        IReadOnlyDictionary<string, object> fields,
        Func<string, FieldMetadata?> lookup)
    {
        var results = new List<OverlayFieldResult>(fields.Count);

        foreach (var (apiKey, rawValue) in fields)
        {
            var meta = lookup(apiKey);
            if (meta is null)
            {
                results.Add(new OverlayFieldResult(apiKey, OverlayFieldStatus.SkippedUnknown, "not a schema field"));
                continue;
            }

            if (!meta.Managed)
            {
                results.Add(new OverlayFieldResult(apiKey, OverlayFieldStatus.SkippedUnmanaged,
                    "schema marks this field managed:false"));
                continue;
            }

            var prop = target.GetType().GetField(meta.Field, BindingFlags.Instance | BindingFlags.Public);
            if (prop is null)
            {
                // Schema knows the key but the model has no counterpart. Reported, never silently invented onto
                // the model.
                results.Add(new OverlayFieldResult(apiKey, OverlayFieldStatus.SkippedUnknown,
                    "schema field has no model counterpart"));
                continue;
            }

            object? coerced;
            try
            {
                coerced = FieldValueConverter.Convert(rawValue, prop.FieldType);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or InvalidCastException
                or OverflowException)
            {
                results.Add(new OverlayFieldResult(apiKey, OverlayFieldStatus.SkippedInvalid,
                    $"cannot convert '{rawValue}' to {prop.FieldType.Name}: {ex.Message}"));
                continue;
            }

            var validation = _validator.ValidateField(meta, coerced);
            if (validation is not null && validation.Severity == ValidationSeverity.Error)
            {
                results.Add(new OverlayFieldResult(apiKey, OverlayFieldStatus.SkippedInvalid, validation.Message));
                continue;
            }

            if (Equals(prop.GetValue(target), coerced))
            {
                results.Add(new OverlayFieldResult(apiKey, OverlayFieldStatus.Unchanged, validation?.Message));
                continue;
            }

            prop.SetValue(target, coerced);
            results.Add(new OverlayFieldResult(apiKey, OverlayFieldStatus.Applied, validation?.Message));
        }

        return new OverlayResult(results);
    }
}

/// <summary>What happened to one requested field during an overlay.</summary>
public record OverlayFieldResult(string Field, OverlayFieldStatus Status, string? Message = null);

public enum OverlayFieldStatus
{
    /// <summary>Schema-valid, coerced, and written.</summary>
    Applied,

    /// <summary>Schema-valid but already equal to the settings — nothing to change.</summary>
    Unchanged,

    /// <summary>Key isn't a schema field, or the model has no counterpart for it.</summary>
    SkippedUnknown,

    /// <summary>Schema marks it <c>managed:false</c>.</summary>
    SkippedUnmanaged,

    /// <summary>Failed conversion or the schema's own validation.</summary>
    SkippedInvalid,
}

public record OverlayResult(IReadOnlyList<OverlayFieldResult> Fields)
{
    /// <summary>Count of fields that actually changed the settings.</summary>
    public int AppliedCount => Fields.Count(f => f.Status == OverlayFieldStatus.Applied);

    /// <summary>Any field in the set changed the settings.</summary>
    public bool AnyApplied => AppliedCount > 0;

    /// <summary>Fields that were skipped, in request order (unknown / unmanaged / invalid).</summary>
    public IEnumerable<OverlayFieldResult> Skipped =>
        Fields.Where(f => f.Status is OverlayFieldStatus.SkippedUnknown or OverlayFieldStatus.SkippedUnmanaged
            or OverlayFieldStatus.SkippedInvalid);
}
