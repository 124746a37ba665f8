namespace WelmeTor.Models;

/// <summary>
/// Outcome of a kiosk enrollment entry attempt.
/// </summary>
public record EnrollmentResult(
    bool Success,
    string? Error,
    string? Token,
    bool Licensed,
    ComputerInfo? Computer,
    BayInfo? Bay,
    FacilityInfo? Facility);

public record ComputerInfo(int Id, string HardwareId, string Name, string Status);
