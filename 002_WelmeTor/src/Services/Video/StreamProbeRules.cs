using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelmeTor.Services.Video;

// Pure functions for stream_probe — everything here is testable without ffprobe
// or the network. The HTTP side is in StreamProbeService.
public static class StreamProbeRules
{
	private static readonly Regex Userinfo = new(@"(\w+://)[^/@\s]+@", RegexOptions.Compiled);
	private static readonly Regex QueryPassword = new(@"([?&]password=)[^&\s""]*", RegexOptions.Compiled | RegexOptions.IgnoreCase);

	public sealed record Video(string? Codec, string? Profile, int? Width, int? Height, double? FrameRate, int? BitrateKbps);
	public sealed record Audio(string? Codec, int? SampleRate, int? Channels);
	public sealed record Parsed(Video? Video, Audio? Audio);

	public static Parsed ParseFfprobe(string json)
	{
		Video? video = null;
		Audio? audio = null;

		try
		{
			using var doc = JsonDocument.Parse(json);
			if (!doc.RootElement.TryGetProperty("streams", out var streams) ||
			    streams.ValueKind != JsonValueKind.Array)
			{
				return new Parsed(null, null);
			}

			foreach (var stream in streams.EnumerateArray())
			{
				var type = Str(stream, "codec_type");
				if (type == "video" && video is null)
				{
					// Cameras with variable fps report avg_frame_rate 0/0 — fall
					// back to r_frame_rate, which is usually the nominal rate.
					var fr = ParseFrameRate(Str(stream, "avg_frame_rate")) ?? ParseFrameRate(Str(stream, "r_frame_rate"));
					video = new Video(
						Str(stream, "codec_name"),
						Str(stream, "profile"),
						Int(stream, "width"),
						Int(stream, "height"),
						fr,
						Kbps(Str(stream, "bit_rate")));
				}
				else if (type == "audio" && audio is null)
				{
					audio = new Audio(Str(stream, "codec_name"), IntFromString(Str(stream, "sample_rate")), Int(stream, "channels"));
				}
			}
		}
		catch (JsonException)
		{
			// Fall through with whatever we have.
		}

		return new Parsed(video, audio);
	}

	// "30000/1001" → 29.97. null for 0/0 and zero denominators.
	public static double? ParseFrameRate(string? ratio)
	{
		if (string.IsNullOrEmpty(ratio))
		{
			return null;
		}

		var parts = ratio.Split('/');
		if (parts.Length == 2 &&
		    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num) &&
		    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) &&
		    den > 0 && num > 0)
		{
			return Math.Round(num / den, 3);
		}

		if (double.TryParse(ratio, NumberStyles.Float, CultureInfo.InvariantCulture, out var whole) && whole > 0)
		{
			return whole;
		}

		return null;
	}

	// Category + a human sentence. Order matters: the first matching family
	// wins top to bottom.
	public static (string Category, string Message) ClassifyError(string stderr, bool timedOut)
	{
		var lines = (stderr ?? "").Split('\n')
			.Select(l => l.Trim())
			.Where(l => l.Length > 0)
			.ToList();
		var last = lines.LastOrDefault() ?? (timedOut ? "No answer from the camera within the probe's time limit." : "The stream could not be opened.");

		if (timedOut && lines.Count == 0)
		{
			return ("timeout", last);
		}

		var text = string.Join('\n', lines);
		bool Has(params string[] needles) => needles.Any(n => text.Contains(n, StringComparison.OrdinalIgnoreCase));

		if (Has("401", "Unauthorized", "authentication failed", "auth failed"))
		{
			return ("auth", last);
		}

		if (Has("404", "Not Found", "454", "Stream not found", "No such file", "does not exist"))
		{
			return ("not_found", last);
		}

		if (Has("Connection refused", "No route to host", "Cannot open connection",
			"getaddrinfo", "Name or service not known", "Network is unreachable", "Host is unreachable",
			"Error number -138", "Error number -110"))
		{
			return ("unreachable", last);
		}

		if (Has("timed out", "Timeout", "timeout"))
		{
			return ("timeout", last);
		}

		if (Has("Unsupported", "not supported", "Invalid data found", "Unknown codec", "Decoder not found"))
		{
			return ("unsupported", last);
		}

		return timedOut ? ("timeout", last) : ("other", last);
	}

	// The URL with credentials is swapped back for the plain one, then the
	// password itself (raw and escaped), any userinfo and any password= query
	// value end up as `***`.
	public static string Redact(string? text, string appliedUrl, string plainUrl, string password)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text!;
		}

		var redacted = text;
		if (!string.IsNullOrEmpty(appliedUrl) && appliedUrl != plainUrl)
		{
			redacted = redacted.Replace(appliedUrl, plainUrl, StringComparison.Ordinal);
		}

		if (!string.IsNullOrEmpty(password))
		{
			redacted = redacted.Replace(Uri.EscapeDataString(password), "***", StringComparison.Ordinal);
			redacted = redacted.Replace(password, "***", StringComparison.Ordinal);
		}

		redacted = Userinfo.Replace(redacted, "$1***@");
		redacted = QueryPassword.Replace(redacted, "$1***");
		return redacted;
	}

	// pts_time values as printed in ffmpeg's stderr.
	private static readonly Regex PtsTime = new(@"pts_time:\s*([0-9.]+)", RegexOptions.Compiled);

	public sealed record IntervalStats(int Count, double MeanMs, double P95Ms, double MaxMs, double StdDevMs);

	// Frame-to-frame intervals in ms from a pts timeline; negative steps are
	// skipped. null with fewer than 3 samples or fewer than 2 intervals.
	public static IntervalStats? ArrivalIntervals(IEnumerable<double> ptsSeconds)
	{
		var pts = ptsSeconds.ToList();
		if (pts.Count < 3)
		{
			return null;
		}

		var stamps = new List<double>(pts.Count - 1);
		for (var i = 1; i < pts.Count; i++)
		{
			var interval = (pts[i] - pts[i - 1]) * 1000;
			if (interval >= 0)
			{
				stamps.Add(interval);
			}
		}

		// A single interval can't anchor a mean/spread.
		if (stamps.Count < 2)
		{
			return null;
		}

		var mean = stamps.Average();
		var ordered = stamps.OrderBy(x => x).ToList();
		var p95Index = Math.Min(ordered.Count - 1, (int)Math.Ceiling(ordered.Count * 0.95) - 1);
		var variance = stamps.Sum(x => (x - mean) * (x - mean)) / stamps.Count;
		return new IntervalStats(
			Count: stamps.Count,
			MeanMs: Math.Round(mean, 1),
			P95Ms: Math.Round(ordered[p95Index], 1),
			MaxMs: Math.Round(ordered[^1], 1),
			StdDevMs: Math.Round(Math.Sqrt(variance), 1));
	}

	// One pts_time sample per matched stderr line, in arrival order.
	public static IEnumerable<double> PtsTimes(string stderrLine)
	{
		foreach (Match m in PtsTime.Matches(stderrLine))
		{
			if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
			{
				yield return seconds;
			}
		}
	}

	// host + port from a source URL, defaulting the port by scheme when the
	// URL doesn't carry one — rtsp 554, rtsps 322, rtmp 1935, rtmps 443.
	// null for anything that isn't an absolute URL with a host.
	public sealed record Endpoint(string Host, int Port);

	public static Endpoint? ParseEndpoint(string? url)
	{
		if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.IdnHost))
		{
			return null;
		}

		var port = uri.Port > 0
			? uri.Port
			: uri.Scheme.ToLowerInvariant() switch
			{
				"rtsp" => 554,
				"rtsps" => 322,
				"rtmp" => 1935,
				"rtmps" => 443,
				_ => -1,
			};
		return port <= 0 ? null : new Endpoint(uri.IdnHost, port);
	}

	public sealed record PingSummary(string Host, int Sent, int Received, double? MinMs, double? AvgMs, double? MaxMs);

	// null round trips are losses; min/avg/max cover only the replies that
	// came back, so a lossy link still reports the latency it did manage.
	public static PingSummary Summarize(string host, IReadOnlyList<long?> roundTripsMs)
	{
		var got = roundTripsMs.Where(r => r.HasValue).Select(r => (double)r!.Value).ToList();
		return got.Count == 0
			? new PingSummary(host, roundTripsMs.Count, 0, null, null, null)
			: new PingSummary(host, roundTripsMs.Count, got.Count, got.Min(), Math.Round(got.Average(), 1), got.Max());
	}

	private static string? Str(JsonElement e, string name) =>
		e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	private static int? Int(JsonElement e, string name) =>
		e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

	private static int? IntFromString(string? s) =>
		int.TryParse(s, out var n) ? n : null;

	private static int? Kbps(string? bitRate) =>
		long.TryParse(bitRate, out var bps) && bps > 0 ? (int)(bps / 1000) : null;
}
