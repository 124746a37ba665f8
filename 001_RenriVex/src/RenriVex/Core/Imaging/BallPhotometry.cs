namespace RenriVex.Core.Imaging
{
    /// <summary>Photometry of a single detected ball.</summary>
    public sealed record BallPhotometry(
        int Index,
        double Cx,
        double Cy,
        double R,
        int Area,
        int Coverage,
        bool CrossesEdge,
        double LocalBackgroundDn,
        double LevelDn,
        double PeakDn,
        int ClippedPixels,
        double ClipFraction,
        double Snr,
        double TextureRmsDn,
        double Texture,
        double? EdgeWidthPx,
        double? EdgeWidthHorizontalPx,
        double? EdgeWidthVerticalPx,
        double? PredictedLevelAtShotDn,
        int BoxWidth,
        int BoxHeight);
}
