/*
 * Facts behind the staff desktop tile: option, status, detail and window end.
 */
namespace WelmeTor.Services;

public sealed record StaffDesktopFacts(
    bool Option,
    string Status,
    string? Detail,
    DateTime? WindowEndsUtc
);
