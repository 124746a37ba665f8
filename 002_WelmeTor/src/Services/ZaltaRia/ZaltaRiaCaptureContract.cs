namespace WelmeTor.Services.ZaltaRia;

/// <summary>The capture kinds the spool emits and how each is encoded.</summary>
public static class ZaltaRiaCaptureContract
{
    public const string KindBallView = "zaltaria_ball_view";
    public const string KindClubView = "zaltaria_club_view";
    public const string KindImpact = "zaltaria_impact";

    public static readonly IReadOnlyList<string> Kinds = [KindBallView, KindClubView, KindImpact];

    /// <summary>The impact still keeps every pixel; the views are encoded lossy.</summary>
    public static bool IsLossless(string wireKind) => wireKind == KindImpact;
}
