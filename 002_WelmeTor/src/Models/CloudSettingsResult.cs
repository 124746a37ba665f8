/*
 * Pairs a success flag and error with optional settings and hash.
 */
namespace WelmeTor.Models;

public record CloudSettingsResult(bool Success, string? Error, AppConfiguration? Settings = null, string? SettingsHash = null);
