using System;

namespace WelmeTor.Services;

/// <summary>
/// One update's failure record: the stage that failed, the error kind, the message, and when.
/// </summary>
public sealed record VendorUpdateFailure(string Stage, string Kind, string? Message, DateTime? AtUtc);
