namespace WelmeTor.Models;

/// <summary>
/// Knobs for how WelmeTor fetches the current sponsored hole.
/// Bound from appsettings.json "SponsoredHole"; this only carries the fetch-cadence policy.
/// </summary>
public class SponsoredHoleOptions
{
    /// <summary>
    /// When WelmeTor asks the ads service for the current sponsored hole.
    /// </summary>
    public SponsoredHoleFetchMode FetchMode { get; set; }
}
