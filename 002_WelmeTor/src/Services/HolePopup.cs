using System.Runtime.CompilerServices;

namespace WelmeTor.Services;

/// <summary>
/// Phase A: the data that backs a hole popup window.
/// </summary>
public sealed record HolePopup(string CourseName, int HoleNumber, string Message, string? ImagePath = null);
