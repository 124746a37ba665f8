namespace WelmeTor.Models;

/// <summary>
/// Outcome of a kiosk enrollment entry attempt.
/// </summary>
public record EnrollmentResult(
    bool Success,
    string? Error,
    string? Token = null,
    bool Licensed = false,
    ComputerInfo? Computer = null,
    BayInfo? Bay = null,
    FacilityInfo? Facility = null);

public record ComputerInfo(int Id, string HardwareId, string Name, string Status);
