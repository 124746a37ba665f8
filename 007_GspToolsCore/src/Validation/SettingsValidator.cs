using GspTools.Core.Models;

namespace GspTools.Core.Validation;

/// <summary>
/// Validates game settings against the field metadata ranges and values.
/// </summary>
public class SettingsValidator
{
    private readonly FieldMetadataProvider _metadata;

    public SettingsValidator(FieldMetadataProvider? metadata = null)
    {
        _metadata = metadata ?? FieldMetadataProvider.Instance;
    }

    /// <summary>
    /// Validate all settings that have metadata. Returns all findings with their severity.
    /// </summary>
    public IReadOnlyList<ValidationResult> Validate(GameSettings settings)
    {
        var results = new List<ValidationResult>();

        foreach (var meta in _metadata.GetAllFields())
        {
            // Find the field by name in GameData
            var prop = typeof(GameData).GetField(meta.Field,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            if (prop == null)
                continue;

            var value = prop.GetValue(settings.Game_s);
            var result = ValidateFieldValue(meta, value);
            if (result is not null)
                results.Add(result);
        }

        // Cross-field rule: AutoPuttRingTwoPutt must be greater than AutoPuttRingOnePutt
        if (settings.Game_s.AutoPuttRingTwoPutt <= settings.Game_s.AutoPuttRingOnePutt)
        {
            results.Add(new ValidationResult(
                "AutoPuttRingTwoPutt",
                $"AutoPuttRingTwoPutt ({settings.Game_s.AutoPuttRingTwoPutt}) must be greater than " +
                $"AutoPuttRingOnePutt ({settings.Game_s.AutoPuttRingOnePutt}).",
                ValidationSeverity.Warning));
        }

        return results;
    }

    /// <summary>
    /// Validate a single field by name and value. Returns null if valid.
    /// </summary>
    public ValidationResult? ValidateField(string fieldName, object? value)
    {
        var meta = _metadata.GetField(fieldName);
        if (meta is null)
            return null; // unknown field — let the caller handle it

        return ValidateFieldValue(meta, value);
    }

    /// <summary>
    /// Validate a single field with metadata provided directly.
    /// </summary>
    public ValidationResult? ValidateField(FieldMetadata meta, object? value)
    {
        return ValidateFieldValue(meta, value);
    }

    private static ValidationResult? ValidateFieldValue(FieldMetadata meta, object? value)
    {
        if (value is null)
            return null; // no value to check

        // Range check
        // gamedata-fields.json may set either `range: [min, max]` or `range_min`/`range_max`;
        // use whichever form is present so range enforcement is schema-agnostic.
        var rangeMin = meta.Range is { Length: 2 } ? meta.Range[0] : meta.RangeMin;
        var rangeMax = meta.Range is { Length: 2 } ? meta.Range[1] : meta.RangeMax;

        if (rangeMin.HasValue || rangeMax.HasValue)
        {
            if (!TryToDouble(value, out var numValue))
            {
                return new ValidationResult(
                    meta.Field,
                    $"Value '{value}' is not numeric.",
                    ValidationSeverity.Error);
            }

            if (rangeMin.HasValue && rangeMax.HasValue &&
                (numValue < rangeMin.Value || numValue > rangeMax.Value))
            {
                return new ValidationResult(
                    meta.Field,
                    $"Value {numValue} is outside range [{rangeMin}, {rangeMax}].",
                    ValidationSeverity.Warning);
            }

            if (rangeMin.HasValue && numValue < rangeMin.Value)
            {
                return new ValidationResult(
                    meta.Field,
                    $"Value {numValue} is below minimum {rangeMin}.",
                    ValidationSeverity.Warning);
            }

            if (rangeMax.HasValue && numValue > rangeMax.Value)
            {
                return new ValidationResult(
                    meta.Field,
                    $"Value {numValue} is above maximum {rangeMax}.",
                    ValidationSeverity.Warning);
            }
        }

        // Values/enum check
        if (meta.Values is { Count: > 0 })
        {
            var strValue = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // For bool metadata the Values keys are lowercase "true"/"false", so lowercase the value first.
            if (meta.Type == "bool")
                strValue = strValue.ToLowerInvariant();

            if (!meta.Values.ContainsKey(strValue))
            {
                var validKeys = string.Join(", ", meta.Values.Select(kv => $"{kv.Key}={kv.Value}"));
                return new ValidationResult(
                    meta.Field,
                    $"Value '{strValue}' is not one of: {validKeys}.",
                    ValidationSeverity.Warning);
            }
        }

        return null; // valid
    }

    private static bool TryToDouble(object value, out double result)
    {
        if (value is string s)
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out result);
        try
        {
            result = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            result = 0;
            return false;
        }
    }
}
