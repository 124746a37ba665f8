/*
 * Returns, in entry order, the key and incoming value of each entry whose string in otherConfig
 * differs ordinally from current.
 */
using System;
using System.Collections.Generic;
using Zaltaria.Events;

namespace RenriVex.Core;

public static class ConfigChanges
{
    public static List<(string Key, string Value)> ChangedEntries(Configuration current, Configuration otherConfig, ConfigEntry[] entries)
    {
        var result = new List<(string, string)>();

        foreach (var entry in entries)
        {
            var otherValue = entry.GetString?.Invoke(otherConfig);
            // Null means no GetString or no value, so the entry is never reported.
            if (otherValue is null) continue;

            var currentValue = entry.GetString?.Invoke(current);
            if (!string.Equals(otherValue, currentValue, StringComparison.Ordinal))
            {
                result.Add((entry.Key, otherValue));
            }
        }

        return result;
    }
}
