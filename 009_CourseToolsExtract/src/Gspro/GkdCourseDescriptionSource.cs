/*
 * Builds a CourseDescription from the JSON definition file in one course folder. DescribeAsync
 * looks for the file at <root>/<folder>/<folder>.gkd, deserializes it into the private mirror
 * classes below, and maps them onto the core model. A missing file or a JSON null document yields
 * null rather than an exception. Absent lists become empty and absent strings become "". Absent
 * single positions stay null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using CourseTools.Core;
using CourseTools.Core.Models;

namespace CourseTools.Extract.Gspro;

/// <summary>
/// Reads the course definition saved as a <c>.gkd</c> JSON file in each course folder: holes,
/// tees, pins, hazards, the peripheral out-of-bounds polygon and the driving range.
/// </summary>
public sealed class GkdCourseDescriptionSource : ICourseDescriptionSource
{
    /// <summary>
    /// Case-insensitive matching lets camel-case keys such as "courseName" bind without attributes.
    /// Quoted numbers such as "4" are accepted for the int and float fields.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private readonly string _coursesRoot;

    public GkdCourseDescriptionSource(string coursesRoot) => _coursesRoot = coursesRoot;

    public async Task<CourseDescription?> DescribeAsync(string courseFolder, CancellationToken ct = default)
    {
        // For folder "Pine" the file is <root>/Pine/Pine.gkd, so the file name must repeat the
        // folder name.
        string path = Path.Combine(_coursesRoot, courseFolder, courseFolder + ".gkd");
        if (!File.Exists(path))
        {
            return null;
        }

        // JsonSerializer throws JsonException on malformed JSON. That exception propagates, unlike
        // the null returned for a missing file.
        Gkd? gkd = JsonSerializer.Deserialize<Gkd>(await SharedSource.ReadAllTextAsync(path, ct), Options);
        if (gkd is null)
        {
            return null;
        }

        // Each optional collection is replaced with an empty one. Consumers can therefore iterate
        // Holes, Tees, Pins and Hazards without null checks. PeripheralOob stays null when the
        // file has no pOOB object.
        CourseDescription description = new()
        {
            CourseName = gkd.CourseName ?? "",
            Designer = gkd.Designer ?? "",
            DefinitionVersion = ReadVersion(gkd.GkVersion),
            Holes = (gkd.Holes ?? []).Select(h => new DescribedHole
            {
                Enabled = h.Enabled,
                HoleNumber = h.HoleNumber,
                Par = h.Par,
                Tees = (h.Tees ?? []).Select(t => new DescribedTee(t.TeeType ?? "", t.Enabled, t.Distance, Point(t.Position))).ToList(),
                Pins = (h.Pins ?? []).Select(p => new DescribedPin(p.Day ?? "", Point(p.Position))).ToList(),
            }).ToList(),
            Hazards = (gkd.Hazards ?? []).Select(z => new DescribedPolygon((z.Coords ?? []).Select(PointOrOrigin).ToList())).ToList(),
            PeripheralOob = gkd.POob is { } oob ? new DescribedPolygon((oob.Coords ?? []).Select(PointOrOrigin).ToList()) : null,
            RangeTee = Point(gkd.RangeTee),
            RangeAim = Point(gkd.RangeAim),
        };
        return description;
    }

    // The version may be written as a number or as a string; an unreadable value reports as
    // version 0 rather than failing the read.
    private static float ReadVersion(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Number => el.GetSingle(),
        JsonValueKind.String => float.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f,
        _ => 0f,
    };

    /// <summary>
    /// Keeps null for an absent tee, pin or range position so callers can tell it apart from a real
    /// (0,0,0).
    /// </summary>
    private static CoursePoint? Point(GkdPos? p) => p is null ? null : new(p.X, p.Y, p.Z);
    /// <summary>
    /// Used for polygon vertices, which the model stores as non-nullable points.
    /// </summary>
    private static CoursePoint PointOrOrigin(GkdPos p) => new(p.X, p.Y, p.Z);

    // Field names mirror the on-disk schema; only the members read here are declared.
    private sealed class Gkd
    {
        /// <summary>
        /// Held as a raw JsonElement so ReadVersion can accept either 1.5 or "1.5". When the
        /// property is absent, ValueKind is Undefined, which reads as version 0.
        /// </summary>
        [JsonPropertyName("gkversion")] public JsonElement GkVersion { get; set; }
        public string? CourseName { get; set; }
        public string? Designer { get; set; }
        public GkdPos? RangeTee { get; set; }
        public GkdPos? RangeAim { get; set; }
        /// <summary>
        /// The explicit name is needed because the JSON key is "pOOB", which would not bind to the
        /// property name POob.
        /// </summary>
        [JsonPropertyName("pOOB")] public GkdOob? POob { get; set; }
        public List<GkdHole>? Holes { get; set; }
        public List<GkdHazard>? Hazards { get; set; }
    }

    private sealed class GkdHole
    {
        public bool Enabled { get; set; }
        public int HoleNumber { get; set; }
        public int Par { get; set; }
        public List<GkdTee>? Tees { get; set; }
        public List<GkdPin>? Pins { get; set; }
    }

    private sealed class GkdTee
    {
        public string? TeeType { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// The tee distance, copied unchanged into DescribedTee.
        /// </summary>
        public float Distance { get; set; }
        public GkdPos? Position { get; set; }
    }

    private sealed class GkdPin
    {
        public string? Day { get; set; }
        public GkdPos? Position { get; set; }
    }

    private sealed class GkdHazard
    {
        /// <summary>
        /// Each entry becomes one vertex of the described polygon, in file order.
        /// </summary>
        [JsonPropertyName("coords")] public List<GkdPos>? Coords { get; set; }
    }

    private sealed class GkdOob
    {
        [JsonPropertyName("coords")] public List<GkdPos>? Coords { get; set; }
    }

    private sealed class GkdPos
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
