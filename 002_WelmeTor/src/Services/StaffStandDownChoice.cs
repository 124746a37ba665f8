/*
 * An immutable staff stand-down pick: its scope, UTC expiry and purpose.
 */
using System;

namespace WelmeTor.Services;

public sealed record StaffStandDownChoice(
    StandDownScope Scope,
    DateTime ExpiresAtUtc,
    string Purpose);
