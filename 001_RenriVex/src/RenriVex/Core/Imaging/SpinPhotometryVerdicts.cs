using System.Globalization;
using UiTools.Status;

namespace RenriVex.Core.Imaging;

/// <summary>Lines for the spin camera's Tuner: <see cref="SpinPhotometry.Measure"/> is the numbers, this is the judgement.
/// The reference figures come from <see cref="SpinPhotometryReference"/>.</summary>
public static class SpinPhotometryVerdicts
{
    /// <summary>Ball level above background, in DN, from which the level reads Accepted.</summary>
    private const double LevelOkDn = 12.0;

    /// <summary>Under this the ball is too dim for a shot.</summary>
    private const double LevelWarnDn = 8.0;

    /// <summary>A ball with this many pixels at 255 or fewer is a hot pixel or the highlight's tip, not clipping.</summary>
    private const double ClipHotPixels = 3.0;

    /// <summary>On a strobed shot, a clipped fraction of the ball under this reads Warn, above it Fail.</summary>
    private const double ClipWarnFraction = 0.02;

    /// <summary>Ball contrast over noise.</summary>
    private const double SnrOk = 15.0;
    private const double SnrWarn = 8.0;

    /// <summary>Dimple texture as a fraction of the ball's level; it falls first as the lens goes soft.</summary>
    private const double TextureOk = 0.10;
    private const double TextureWarn = 0.05;

    /// <summary>The ball's limb, 10-90 %, in pixels.</summary>
    private const double EdgeOkPx = 12.0;
    private const double EdgeWarnPx = 16.0;

    /// <summary>The radius range a ball can show through the spin camera's lens; anything outside is not a ball.</summary>
    private const double RadiusMinPx = 15.0;
    private const double RadiusMaxPx = 45.0;

    /// <summary>Background on a strobed shot above which stray light or a wide iris is suspected.</summary>
    private const double CompositeBackgroundWarnDn = 20.0;

    /// <summary>Merit lines for one processed frame on the Tuner's spin page. Pure: no registry, no engine,
    /// no pixels this does not already hold.</summary>
    public static SpinFrameVerdict Judge(SpinFrameReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var inv = CultureInfo.InvariantCulture;
        var lines = new List<StatusLine>(8);
        var advice = new List<(StatusLevel Level, string Text)>();

        if (report.IsEmpty)
        {
            var waiting = new StatusLine(StatusLevel.None, "No frame yet", null);
            return new SpinFrameVerdict(waiting, [waiting], "");
        }

        SpinFrameGeometry geometry = report.Geometry;
        SpinFrameArm arm = geometry.Arm;
        bool composite = arm == SpinFrameArm.Composite;
        IReadOnlyList<BallPhotometry> balls = report.Balls;
        bool anyBall = balls.Count > 0;

        // Info - what frame this is, and the exposure it was taken with.
        lines.Add(new StatusLine(StatusLevel.Info, arm switch
        {
            SpinFrameArm.Single => "Preview arm: one exposure, 494 rows",
            SpinFrameArm.Composite => String.Format(inv, "Strobed shot: three exposures {0:0.00} ms apart on {1} rows", geometry.StrobeIntervalMs, report.Height),
            _ => String.Format(inv, "{0} x {1}: not a spin-camera geometry, measured as one frame", report.Width, report.Height)
        }, arm switch
        {
            SpinFrameArm.Single => report.ExposureTimeUs is { } previewExposure
                ? String.Format(inv, "Exposure {0:0} us from the registry, read when the camera loads (a change needs a Tuner restart); a strobed shot's shutter is ~{1:0} us, so the level row predicts", previewExposure, SpinPhotometryReference.ShotShutterUs)
                : "Exposure unknown, so no shot prediction; a strobed shot's shutter is ~48 us, about a quarter of a 200 us preview",
            // The composite's frames are the shot's own, so its levels are measured, not predicted.
            SpinFrameArm.Composite => String.Format(inv, "The shot's own exposure (~{0:0} us shutter); the levels are measured, not predicted", SpinPhotometryReference.ShotShutterUs),
            _ => "Expected 494 rows (preview) or 494 + 2s (strobed shot)"
        }));

        string radii = String.Join(" / ", balls.Select(b => b.R.ToString("0", inv)));

        if (!anyBall)
        {
            if (composite)
            {
                lines.Add(new StatusLine(StatusLevel.Fail, "No ball found",
                    String.Format(inv, "Nothing round above {0:0.0} DN over the row background", report.Threshold)));
                advice.Add((StatusLevel.Fail, "No ball in the frame: check the camera sees the footprint, the halogen is on, and the lens cap is off."));
            }
            else
            {
                // No ball is not a warning on the preview arm - it is the state every session starts in.
                lines.Add(new StatusLine(StatusLevel.Info, "No ball in view", "Place a ball on the mat inside the camera's footprint to read its exposure"));
                advice.Add((StatusLevel.Info, "Place a ball inside the camera's footprint to read its exposure and focus."));
            }
        }
        else
        {
            // The composite's three bands are the shot's exposures top to bottom, so one missing is a ball
            // that left the frame or fell below the threshold.
            bool oddSize = balls.Any(b => b.R < RadiusMinPx || b.R > RadiusMaxPx);
            int expected = composite ? 3 : 1;
            StatusLevel countLevel = balls.Count == expected && !oddSize ? StatusLevel.Accepted
                : composite && balls.Count < 3 ? StatusLevel.Warn
                : oddSize ? StatusLevel.Warn
                : StatusLevel.Info;
            string countLine = String.Format(inv, "{0} ball{1} found, radius {2} px", balls.Count, balls.Count == 1 ? "" : "s", radii);
            string countInfo = composite && balls.Count < 3
                ? "A strobed shot should show three exposures top to bottom; a missing one is a ball that left the frame or fell below the threshold"
                : oddSize
                    ? String.Format(inv, "Outside {0}-{1} px: a ball at the footprint's range reads {2}-{3} px (reference); check the frame is the spin camera's", RadiusMinPx, RadiusMaxPx,
                        SpinPhotometryReference.BallRadiusPx.Item1, SpinPhotometryReference.BallRadiusPx.Item2)
                    : composite
                        ? String.Format(inv, "Bottom to top is exposure order as shown; the third reads ~{0:0} % dimmer on the reference bay from the lamp's beam, not time", 12.5)
                        : "One exposure; more than one means something else round is bright";
            lines.Add(new StatusLine(countLevel, countLine, countInfo));

            if (countLevel == StatusLevel.Warn)
            {
                advice.Add((StatusLevel.Warn, composite && balls.Count < 3
                    ? "Fewer than three exposures: a dim third ball is the usual cause, so more light on the far end of the footprint (iris, lamp aim) before anything else."
                    : "The ball's size is off for the spin camera: confirm the frame comes from camera slot 3 and the lens is the 25 mm one."));
            }
        }

        // The ball's level, against the reference band.
        if (!anyBall)
        {
            lines.Add(new StatusLine(StatusLevel.None, "Level", "Needs a ball"));
        }
        else
        {
            List<double> levels = balls.Select(b => b.LevelDn).ToList();
            double medianLevel = Median(levels);
            string levelValue = String.Join(" / ", levels.Select(l => l.ToString("0.0", inv)));
            bool clippedPreview = !composite && balls.Any(b => b.ClippedPixels > 0);

            if (composite)
            {
                StatusLevel level = Band(medianLevel, LevelOkDn, LevelWarnDn);
                lines.Add(new StatusLine(level,
                    String.Format(inv, "Ball level {0} DN above background", levelValue),
                    String.Format(inv, "Reference {0}-{1} DN on a solving bay; peak {2}",
                        SpinPhotometryReference.BallLevelDn.Item1, SpinPhotometryReference.BallLevelDn.Item2, String.Join(" / ", balls.Select(b => b.PeakDn.ToString("0", inv))))));
                AddLevelAdvice(advice, level, clippedPreview: false);
            }
            else
            {
                if (balls[0].PredictedLevelAtShotDn is { } predictedLevel)
                {
                    StatusLevel level = Band(predictedLevel, LevelOkDn, LevelWarnDn);
                    if (clippedPreview && level != StatusLevel.Accepted)
                    {
                        level = StatusLevel.Warn; // a clipped preview's prediction is only a lower bound
                    }
                    lines.Add(new StatusLine(level,
                        String.Format(inv, "Ball level {0} DN in the preview, ~{1:0.0} DN at the shot shutter", levelValue, predictedLevel),
                        clippedPreview
                            ? "The preview is clipped, so the prediction is a lower bound - judge from a Bay-strobe frame"
                            : String.Format(inv, "Preview x {0:0} / {1:0} us; reference {2}-{3} DN on a solving bay; a ball on the mat is a proxy for one in flight",
                                SpinPhotometryReference.ShotShutterUs, report.ExposureTimeUs, SpinPhotometryReference.BallLevelDn.Item1, SpinPhotometryReference.BallLevelDn.Item2)));

                    AddLevelAdvice(advice, level, clippedPreview);
                }
                else
                {
                    lines.Add(new StatusLine(StatusLevel.Info, String.Format(inv, "Ball level {0} DN in the preview", levelValue), "Exposure unknown, so no shot prediction"));
                }
            }
        }

        // Clipping - pixels at 255, in the frame or inside the balls.
        if (!anyBall)
        {
            lines.Add(new StatusLine(report.ClippedPixels > 0 ? StatusLevel.Warn : StatusLevel.Info,
                String.Format(inv, "{0} pixel{1} at 255 in the frame", report.ClippedPixels, report.ClippedPixels == 1 ? "" : "s"),
                report.ClippedPixels > 0 ? "Something in view is saturated" : null));
        }
        else
        {
            double worstFraction = balls.Max(b => b.ClipFraction);
            int hot = balls.Sum(b => b.ClippedPixels);
            bool roundSpots = hot > 0 && balls.All(b => b.ClippedPixels <= ClipHotPixels);
            StatusLevel level = hot == 0 || roundSpots
                ? StatusLevel.Accepted
                : composite
                    ? worstFraction < ClipWarnFraction ? StatusLevel.Warn : StatusLevel.Fail
                    : StatusLevel.Warn;
            lines.Add(new StatusLine(level,
                hot == 0 ? "No clipping" : String.Format(inv, "{0} clipped pixel{1} in the ball ({2:0.0} %)", hot, hot == 1 ? "" : "s", worstFraction * 100.0),
                hot == 0
                    ? "No pixel at 255 inside a ball"
                    : roundSpots
                        ? "A pixel or two at 255 is a hot pixel or the highlight's tip, not clipping"
                        : composite
                            ? "A clipped ball has no dimple texture where it matters most"
                            : "The preview exposes ~4x longer than a shot, so a clipped preview can still be a fine shot; the prediction above is a lower bound"));

            if (level == StatusLevel.Fail)
            {
                advice.Add((StatusLevel.Fail, "The ball is clipping: close the iris a stop, or turn Gain adjust off (restart the Tuner to apply) - spin needs dimple texture, and a saturated ball has none."));
            }
            else if (level == StatusLevel.Warn && composite)
            {
                advice.Add((StatusLevel.Warn, "A few pixels clip on the ball's highlight: close the iris slightly if the level row allows it."));
            }
            else if (level == StatusLevel.Warn)
            {
                // The preview exposes longer than the shot, so a clipping preview is judged from a strobed frame instead.
                advice.Add((StatusLevel.Warn, "The preview is clipped: judge the shot from a Bay-strobe frame, or lower the exposure time (preview only; restart the Tuner to apply)."));
            }
        }

        // The background: on a strobed shot a bright one is stray light or a wide iris.
        StatusLevel backgroundLevel = composite && report.BackgroundDn > CompositeBackgroundWarnDn ? StatusLevel.Warn : StatusLevel.Info;
        string backgroundInfo = composite
            ? String.Format(inv, "Under 1 / 2 / 3 frames: {0} DN; reference {1}",
                String.Join(" / ", report.BackgroundByCoverageDn.Select(v => v is { } m ? m.ToString("0.0", inv) : "-")),
                String.Join(" / ", SpinPhotometryReference.BackgroundByCoverageDn.Select(v => v.ToString("0.0", inv))))
            : String.Format(inv, "A 200 us preview of the reference bay's mat reads ~{0:0.0} DN", SpinPhotometryReference.PreviewBackgroundAt200UsDn);
        lines.Add(new StatusLine(backgroundLevel, String.Format(inv, "Background {0:0.0} DN", report.BackgroundDn),
            backgroundLevel == StatusLevel.Warn
                ? "Bright for a strobed shot: stray light on the footprint, or the iris is wide open"
                : backgroundInfo));

        if (backgroundLevel == StatusLevel.Warn)
        {
            advice.Add((StatusLevel.Warn, "The background is bright for a strobed shot: shade the footprint from stray light before touching the iris."));
        }

        // Noise - together with the ball's level, the contrast the detector sees. The advice always says light, because gain
        // raises the noise along with the ball.
        if (!anyBall)
        {
            lines.Add(new StatusLine(StatusLevel.Info,
                String.Format(inv, "Noise {0:0.00} DN", report.NoiseDn),
                String.Format(inv, "Detection threshold {0:0.0} DN above the row background", report.Threshold)));
        }
        else
        {
            double weakest = balls.Min(b => b.Snr);
            StatusLevel snrLevel = Band(weakest, SnrOk, SnrWarn);
            lines.Add(new StatusLine(snrLevel,
                String.Format(inv, "Noise {0:0.00} DN, ball {1:0} x noise", report.NoiseDn, weakest),
                "The contrast the detector and the spin correlator see; gain raises the noise with the ball, light does not"));

            if (snrLevel == StatusLevel.Fail)
            {
                advice.Add((StatusLevel.Fail, "The ball is barely above the noise: more light on it (iris, lamp) before gain, which raises the noise with the ball."));
            }
            else if (snrLevel == StatusLevel.Warn)
            {
                advice.Add((StatusLevel.Warn, "The ball is close to the noise: a stop more iris, or a cleaner lens, before reaching for gain."));
            }
        }

        // The focus line. Spin is solved from dimple texture: exposures correlate on it, so it is the number here
        // that tracks the lens ring rather than the light.
        if (!anyBall)
        {
            lines.Add(new StatusLine(StatusLevel.None, "Texture", "Needs a ball"));
        }
        else
        {
            double bestTexture = balls.Max(b => b.Texture);
            StatusLevel textureLevel = bestTexture >= TextureOk ? StatusLevel.Accepted : bestTexture >= TextureWarn ? StatusLevel.Warn : StatusLevel.Fail;
            lines.Add(new StatusLine(textureLevel,
                String.Format(inv, "Dimple texture {0:0.0} % of the ball's level", bestTexture * 100.0),
                "What the spin solve correlates between exposures, and the finest focus number here: it falls first as the lens goes soft (reference 8-40 %, median 20 %)"));

            if (textureLevel != StatusLevel.Accepted)
            {
                advice.Add((textureLevel, "Little dimple texture on the ball: turn the lens focus ring until this number peaks, then check the ball is neither clipped nor dim."));
            }
        }

        // The silhouette line: the width of the ball's limb is a second check on the focus.
        if (!anyBall)
        {
            lines.Add(new StatusLine(StatusLevel.None, "Sharpness", "Needs a ball"));
        }
        else
        {
            List<double> edges = balls.Where(b => b.EdgeWidthPx is not null).Select(b => b.EdgeWidthPx!.Value).ToList();
            if (edges.Count == 0)
            {
                string why = balls.Any(b => b.CrossesEdge)
                    ? "A composition edge crosses the ball"
                    : "The ball touches the frame edge, or its step is inside the noise";
                lines.Add(new StatusLine(StatusLevel.Info, "Sharpness not measurable", why));
            }
            else
            {
                double worstEdge = edges.Max();
                StatusLevel edgeLevel = worstEdge <= EdgeOkPx ? StatusLevel.Accepted : worstEdge <= EdgeWarnPx ? StatusLevel.Warn : StatusLevel.Fail;
                lines.Add(new StatusLine(edgeLevel,
                    String.Format(inv, "Edge {0:0.0} px wide", worstEdge),
                    "The ball's limb, 10-90 %: 7-15 px in focus (a lit sphere shades off toward its edge), wider only when the lens is well off; the texture row moves first"));

                if (edgeLevel != StatusLevel.Accepted)
                {
                    advice.Add((edgeLevel, "Soft limb: turn the lens focus ring until the edge width stops falling and the texture peaks."));
                }
            }
        }

        int worstRank = lines
            .Select(l => l.Level)
            .Where(l => l is StatusLevel.Accepted or StatusLevel.Warn or StatusLevel.Fail)
            .DefaultIfEmpty(StatusLevel.Info)
            .Max(l => Rank(l));
        StatusLevel verdict = worstRank switch
        {
            3 => StatusLevel.Fail,
            2 => StatusLevel.Warn,
            1 => StatusLevel.Accepted,
            _ => StatusLevel.Info
        };

        // A preview with no ball has nothing to judge yet.
        if (!anyBall && !composite) verdict = StatusLevel.Info;

        string verdictInfo = advice
            .OrderByDescending(a => Rank(a.Level))
            .Select(a => a.Text)
            .FirstOrDefault() ?? (verdict == StatusLevel.Accepted ? "Nothing to change: within the reference bands." : "");
        StatusLine verdictLine = verdict switch
        {
            StatusLevel.Fail => new StatusLine(StatusLevel.Fail, "Not usable as it stands", verdictInfo),
            StatusLevel.Warn => new StatusLine(StatusLevel.Warn, "Usable, with something to check", verdictInfo),
            StatusLevel.Accepted => new StatusLine(StatusLevel.Accepted, "Within the reference bands", verdictInfo),
            _ => new StatusLine(StatusLevel.Info, anyBall ? "Measured" : "Waiting for a ball", verdictInfo)
        };
        return new SpinFrameVerdict(verdictLine, lines, verdictInfo);
    }

    private static void AddLevelAdvice(List<(StatusLevel Level, string Text)> advice, StatusLevel level, bool clippedPreview)
    {
        if (level == StatusLevel.Fail)
        {
            advice.Add((StatusLevel.Fail, "The ball is too dim for a shot: open the lens iris a stop, then turn Gain adjust on (x1.2, restart the Tuner to apply); check the halogen and the lens for dust."));
            return;
        }

        if (level == StatusLevel.Warn && !clippedPreview)
        {
            advice.Add((StatusLevel.Warn, "The ball is on the dim side: a stop more iris, or Gain adjust on (x1.2, restart the Tuner to apply)."));
        }
    }

    private static StatusLevel Band(double value, double ok, double warn)
        => value >= ok ? StatusLevel.Accepted : value >= warn ? StatusLevel.Warn : StatusLevel.Fail;

    private static int Rank(StatusLevel level) => level switch
    {
        StatusLevel.Fail => 3,
        StatusLevel.Warn => 2,
        StatusLevel.Accepted => 1,
        _ => 0
    };

    private static double Median(List<double> values)
    {
        var ordered = values.OrderBy(v => v).ToList();
        int n = ordered.Count;
        return n % 2 == 1 ? ordered[n / 2] : (ordered[n / 2 - 1] + ordered[n / 2]) / 2.0;
    }
}
