using System.Diagnostics;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

/// <summary>The picture-in-picture build task's layout rules.</summary>
public class PipRulesTests
{
    [Fact]
    public void Reel_segments_overlap_by_a_crossfade_capped_at_half_the_shorter_neighbour()
    {
        var timeline = PipRenderRules.LayOut([10.0, 0.8, 5.0]);
        Assert.Equal(new[] { 0.4, 0.4 }, timeline.Crossfades);
        Assert.Equal(15.0, timeline.Total);
        Assert.Equal(timeline.Spans[0].CaptionTo, timeline.Spans[1].CaptionFrom);
        Assert.Throws<ArgumentException>(() => PipRenderRules.LayOut([3.0, 0.0]));
        Assert.Equal(30, PipRenderRules.PickFps(double.NaN));
        Assert.Equal(60, PipRenderRules.PickFps(119.88));
    }

    [Fact]
    public void Source_video_takes_the_largest_rendition_of_an_hls_master()
    {
        var master = "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\nlow/index.m3u8\n" +
                     "#EXT-X-STREAM-INF:BANDWIDTH=5000000,RESOLUTION=1920x1080\nhigh/index.m3u8\n";
        var variants = PipRenderRules.ParseMasterPlaylist(master, new Uri("https://cdn.invalid/clip/master.m3u8"))!;
        Assert.Equal("https://cdn.invalid/clip/high/index.m3u8", PipRenderRules.HighestVariant(variants)!.Uri.ToString());
        Assert.Null(PipRenderRules.ParseMasterPlaylist("#EXTM3U\n#EXTINF:2.0,\nseg0.ts\n", new Uri("https://cdn.invalid/x.m3u8")));

        var inset = PipRenderRules.PlaceInset(1920, 1080, 1.0, 1.0, 0.25, new PipRenderRules.Frame(1920, 1080, 30));
        Assert.Equal(1920, inset.Bordered.X + inset.Bordered.Width);
        Assert.Equal(480, inset.Picture.Width);
    }

    [Fact]
    public void A_caption_is_drawn_in_the_shipped_typeface()
    {
        var dir = Directory.CreateTempSubdirectory("pip-").FullName;
        try
        {
            File.Copy(PipCompositeBuilder.ShippedFontPath, Path.Combine(dir, PipRenderRules.FontFileName));
            File.WriteAllText(Path.Combine(dir, PipRenderRules.CaptionFileName(0)), PipRenderRules.NormalizeCaption("Hole 7\n birdie"));
            var frame = new PipRenderRules.Frame(320, 180, 30);
            File.WriteAllText(Path.Combine(dir, "segment-0.txt"), PipRenderRules.SegmentGraph(frame, PipRenderRules.FitMain(320, 180, frame), null, 0,
                PipRenderRules.FontFileName, PipRenderRules.SegmentAudio.Resolve(false, false), false, 1));
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i color=black:s=320x180:d=1 -filter_complex_script segment-0.txt " +
                "-map [outv] -frames:v 1 -f rawvideo -pix_fmt gray -") { WorkingDirectory = dir, RedirectStandardOutput = true })!;
            using var pixels = new MemoryStream();
            ffmpeg.StandardOutput.BaseStream.CopyTo(pixels);
            ffmpeg.WaitForExit();
            Assert.Equal(0, ffmpeg.ExitCode);
            Assert.Contains(pixels.ToArray(), b => b > 200); // white words on the black frame
        }
        finally { Directory.Delete(dir, true); }
    }
}
