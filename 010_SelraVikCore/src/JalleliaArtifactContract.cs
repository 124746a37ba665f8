namespace SelraVik.Core;

/// <summary>
/// The one place the artifact contract lives: the artifact kinds and their encoding settings.
/// </summary>
public static class JalleliaArtifactContract
{
    public const bool WireEnabled = true;

    /// <summary>media_type spelled once for the image kinds.</summary>
    public const string MediaTypeImage = "image";

    public const string KindClubOptix = "jallelia_club_optix";
    public const string KindBallSpin = "jallelia_ball_spin";

    public const string KindImpact = "jallelia_impact";

    public const string KindPuttView = "jallelia_putt_view";

    public const double PlaybackFps = 5.0;
    public const int ClubOptixQuality = 60;
    public const int BallSpinQuality = 75;
    public const int PuttViewQuality = 75;
    public const string Denoise = "hqdn3d=4:3:6:4";
}
