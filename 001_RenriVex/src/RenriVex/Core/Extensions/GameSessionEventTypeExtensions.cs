using System;
using System.Text.Json;
using Zaltaria.Events;

namespace RenriVex.Core.Extensions;

/// <summary>
/// Extension methods over the <c>GameSessionEventType</c> proto enum.
/// </summary>
public static class GameSessionEventTypeExtensions
{
    /// <summary>
    /// Returns <c>true</c> when the passed value is the same event type as the receiver.
    /// </summary>
    public static bool IsType(this GameSessionEventType eventType, object value) =>
        eventType.Equals(value);

    /// <summary>
    /// Alias of <see cref="IsType"/> with a more explicit name; useful when the call site
    /// reads better as a boolean predicate.
    /// </summary>
    public static bool IsTypeEqualTo(this GameSessionEventType eventType, object value) =>
        eventType.IsType(value);
}
