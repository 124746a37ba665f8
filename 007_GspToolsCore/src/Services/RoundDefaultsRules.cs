using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GspTools.Core.Services
{
    /// <summary>
    /// A patch for the active round's defaults. Each field is either the
    /// value sent by the client, or null when it was not sent.
    /// </summary>
    /// <param name="Gimmes">Patch value: set, or null.</param>
    /// <param name="Stimp">Patch value: set, or null.</param>
    /// <param name="Putting">UI choice or null.</param>
    /// <param name="Wind">UI choice or null.</param>
    /// <param name="FairwayFirmness">UI choice or null.</param>
    /// <param name="GreenFirmness">UI choice or null.</param>
    /// <param name="Pins">UI value or null.</param>
    /// <param name="Mulligans">Mulligan setting, or null.</param>
    public sealed record RoundDefaultsDesired(
        string? Gimmes = null,
        int? Stimp = null,
        string? Putting = null,
        string? Wind = null,
        string? FairwayFirmness = null,
        string? GreenFirmness = null,
        string? Pins = null,
        bool? Mulligans = null)
    {
        /// <summary>
        /// True if the patch sends anything at all.
        /// </summary>
        public bool HasAny =>
            Gimmes is not null || Stimp is not null
            || Putting is not null || Wind is not null
            || FairwayFirmness is not null || GreenFirmness is not null
            || Pins is not null || Mulligans is not null;
    }

    /// <summary>
    /// A round-defaults setter's plan: how to apply the patch to the
    /// round's rule row, plus what was sent but deliberately not applied
    /// so the caller can surface it.
    /// </summary>
    /// <param name="Kind">The dispatch decision.</param>
    /// <param name="Row">The rule row's payload, or null.</param>
    /// <param name="CarriedFrom">
    /// Label(s) of the prior lifecycle the carried fields were copied
    /// from, or null.
    /// </param>
    /// <param name="Ignored">Recognised-but-skipped fields, wire names.</param>
    public sealed record RoundDefaultsPlan(
        RoundDefaultsPlanKind Kind,
        JsonObject? Row,
        string? CarriedFrom,
        IReadOnlyList<string> Ignored);

    /// <summary>
    /// The board getter's fallback resolution: what to report when the
    /// open round has no managed rule row yet. <see cref="Managed"/> tells
    /// the caller which storage layer the round's defaults are in.
    /// </summary>
    public sealed record RoundDefaultsFallback(
        bool Managed,
        IReadOnlyDictionary<string, object> Values,
        int CourseRows,
        int Rows);
}
