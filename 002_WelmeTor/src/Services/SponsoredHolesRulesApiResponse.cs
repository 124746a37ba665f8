/*
 * Shapes that System.Text.Json fills from the sponsored-holes rules response; SponsoredHoleService
 * keeps Rules, groups them by Match.Hole for each course, and lets the highest Priority, then the
 * lowest Id, win each hole.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelmeTor.Services;

internal class SponsoredHolesRulesApiResponse
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    /// <summary>
    /// An absent rules key keeps the empty list.
    /// </summary>
    [JsonPropertyName("rules")]
    public List<SponsoredHoleRuleDto> Rules { get; set; } = new();
}

internal class SponsoredHoleRuleDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>Message copy, one per rule.</summary>
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("priority")]
    public long Priority { get; set; }

    /// <summary>Sponsor image URL, one per rule (NOT one per hole).</summary>
    [JsonPropertyName("image_url")]
    public string? ImageUrl { get; set; }

    /// <summary>
    /// Null when the JSON carries no match; SponsoredHoleService filters those rules out before
    /// grouping.
    /// </summary>
    [JsonPropertyName("match")]
    public RuleMatchDto Match { get; set; } = null!;
}

internal class RuleMatchDto
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("course")]
    public string? Course { get; set; }

    [JsonPropertyName("courses")]
    public List<string>? Courses { get; set; }

    [JsonPropertyName("hole")]
    public int Hole { get; set; }
}
