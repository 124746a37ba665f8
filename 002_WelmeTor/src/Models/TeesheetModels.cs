namespace WelmeTor.Models;

public record BayInfo(int Id, string Name, bool IsLicensed);

/// <summary>
/// 시설 정보.
/// </summary>
public record FacilityInfo(int Id, string Name, string OperatorName);
