namespace GspTools.Core.Validation;

/// <summary>
/// Result of validating a single or all game settings fields.
/// </summary>
public record ValidationResult(
    string FieldName,
    string Message,
    ValidationSeverity Severity);
