namespace SelraVik.Core;

/// <summary>
/// A parsed <c>shotinfo.json</c>. It holds whether the ball impact is valid
/// and the club metrics read from <c>DATA</c>. <see cref="ClubMetrics"/> is
/// <c>null</c> when none were found.
/// </summary>
public sealed record JalleliaShotInfo(
    bool BallImpactValid,
    IReadOnlyDictionary<string, JalleliaClubMetric> ClubMetrics = null);

/// <summary>One club metric value with its assurance code.</summary>
public sealed record JalleliaClubMetric(double Value, int Assurance);
