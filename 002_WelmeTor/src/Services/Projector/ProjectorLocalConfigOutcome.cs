#pragma warning disable CS1591
using System;

#nullable disable

namespace WelmeTor.Services.Projector;

/// <summary>
/// Observed fields of one local-config read — whether the read succeeded and
/// why not, file existence and body, any parse error, its stat metadata, and
/// whether it changed since the previous observation.
/// </summary>
public sealed record ProjectorLocalConfigOutcome(
    bool Ok,
    string Error,
    string ErrorKind,
    bool Exists,
    string Content,
    string ParseError,
    DateTime? ModifiedAtUtc,
    long? SizeBytes,
    bool Changed);
