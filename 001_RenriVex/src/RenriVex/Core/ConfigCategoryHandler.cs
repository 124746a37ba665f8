using System;
using Zaltaria.Events;

namespace RenriVex.Core;
public static class ConfigCategoryHandler
{
    public static Func<string?, string?> From(ConfigCategory category) => category switch
    {
        ConfigCategory.Dynamic => ForCategory("Dynamic"),
        ConfigCategory.Game => ForCategory("Game"),
        _ => ForCategory("Other"),
    };

    // Maps a request for "Category" to the given category name; other requests pass through
    private static Func<string?, string?> ForCategory(string category)
        => requested => {
            if (string.Equals(requested, "Category", StringComparison.OrdinalIgnoreCase))
                return category;
            return requested;
        };
}
