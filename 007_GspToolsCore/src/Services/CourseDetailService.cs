using System.Text.Json;
using System.Text.Json.Serialization;
using GspTools.Core.Configuration;
using GspTools.Core.Models;
using GspTools.Core.Models.Round;

namespace GspTools.Core.Services;

public class CourseDetailService : ICourseDetailService
{
    private readonly string? _courseFolderPath;

    public CourseDetailService(string? courseFolderPath = null)
        : this(courseFolderPath, probe: GsProPaths.GetCourseFolderPath) { }

    internal CourseDetailService(string? courseFolderPath, Func<string?> probe)
    {
        _courseFolderPath = courseFolderPath ?? probe();
    }

    public bool HasCourseFolder => _courseFolderPath is not null;

    public async Task<CourseDetail?> GetCourseDetailAsync(string courseFolder, CancellationToken ct = default)
    {
        var gkdPath = GetGkdPath(courseFolder);
        if (gkdPath is null || !File.Exists(gkdPath))
            return null;

        var json = await SharedFile.ReadAllTextAsync(gkdPath, ct);
        var raw = JsonSerializer.Deserialize<GkdJson>(json, JsonOptions);
        if (raw is null)
            return null;

        return MapToDetail(raw);
    }

    public string? GetCourseImagePath(string courseFolder, string imageFileName)
    {
        var coursePath = GetCoursePath(courseFolder);
        if (coursePath is null || string.IsNullOrEmpty(imageFileName))
            return null;

        var baseName = Path.GetFileNameWithoutExtension(imageFileName);
        var altered = Path.Combine(coursePath, $"image_altered_480_270{baseName}.jpg");
        if (File.Exists(altered)) return altered;

        var direct = Path.Combine(coursePath, imageFileName);
        return File.Exists(direct) ? direct : null;
    }

    public string? GetCoursePath(string courseFolder)
    {
        if (_courseFolderPath is null) return null;

        var courseDir = Path.Combine(_courseFolderPath, courseFolder);
        return Directory.Exists(courseDir) ? courseDir : null;
    }

    private string? GetGkdPath(string courseFolder)
    {
        var coursePath = GetCoursePath(courseFolder);
        return coursePath is null ? null : Path.Combine(coursePath, $"{courseFolder}.gkd");
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    // --- Mapping from raw JSON to domain ---

    private static CourseDetail MapToDetail(GkdJson raw)
    {
        var hasNumericVersion = raw.gkversion.ValueKind == JsonValueKind.Number;
        return new CourseDetail
        {
            GkVersionRaw = hasNumericVersion ? raw.gkversion.GetRawText() : "",
            GkVersion = hasNumericVersion ? raw.gkversion.GetSingle() : 0f,
            CourseName = raw.CourseName ?? "",
            Designer = raw.Designer ?? "",
            Homage = raw.Homage ?? "",
            CourseImageFileName = raw.CourseImageFileName ?? "",
            ObjectTextureFileName = raw.ObjectTextureFileName ?? "",
            DescriptionTxtFileName = raw.DescriptionTxtFileName ?? "",
            WindDirectionDefault = raw.WindDirectionDefault,
            WindStrengthDefault = raw.WindStrengthDefault,
            FairwayFirmnessDefault = raw.FairwayFirmnessDefault,
            GreenFirmnessDefault = raw.GreenFirmnessDefault,
            DefaultStimp = raw.DefaultStimp,
            MaxStimp = raw.MaxStimp,
            CameraDistance = raw.CameraDistance,
            IsMiniGolf = raw.IsMiniGolf,
            Region = raw.region,
            Altitude = raw.altitude,
            AltitudeV2 = raw.altitudeV2,
            Elevation = raw.elevation,
            UnitOfMeasure = raw.unitOfMeasure,
            Slope = raw.slope,
            Par = raw.par,
            TeeTypeCount = raw.teeTypeCount,
            HazardCount = raw.hazardCount,
            HideInactivePins = raw.HideInactivePins,
            HasRange = raw.HasRange,
            RangeTee = MapPos(raw.RangeTee),
            RangeAim = MapPos(raw.RangeAim),
            BlackSR = raw.BlackSR,
            WhiteSR = raw.WhiteSR,
            GreenSR = raw.GreenSR,
            BlueSR = raw.BlueSR,
            YellowSR = raw.YellowSR,
            RedSR = raw.RedSR,
            JuniorSR = raw.JuniorSR,
            PAR3SR = raw.PAR3SR,
            ArbBundles = raw.ArbBundles,
            Holes = raw.Holes?.Select(MapHole).ToList() ?? [],
            Hazards = raw.Hazards?.Select(MapHazard).ToList() ?? [],
            TeeTypeTotalDistance = raw.TeeTypeTotalDistance?.Select(MapTeeDistance).ToList() ?? [],
            PeripheralOOB = raw.pOOB is null ? null : new CourseOOB
            {
                PointCount = raw.pOOB.pointCount,
                Coords = raw.pOOB.coords?.Select(MapPos).Where(p => p is not null).Select(p => p!).ToList() ?? [],
            },
        };
    }

    private static CourseHole MapHole(GkdHole h) => new()
    {
        Enabled = h.Enabled,
        HoleNumber = h.HoleNumber,
        Par = h.Par,
        Index = h.Index,
        Tees = h.Tees?.Select(t => new CourseTee
        {
            TeeType = t.TeeType ?? "",
            Enabled = t.Enabled,
            Distance = t.Distance,
            Position = MapPos(t.Position),
        }).ToList() ?? [],
        Pins = h.Pins?.Select(p => new CoursePin
        {
            Day = p.Day ?? "",
            Position = MapPos(p.Position),
        }).ToList() ?? [],
    };

    private static CourseHazard MapHazard(GkdHazard h) => new()
    {
        PointCount = h.pointCount,
        Coords = h.coords?.Select(MapPos).Where(p => p is not null).Select(p => p!).ToList() ?? [],
        DropZone = MapPos(h.DZpos),
        FreeDrop = h.freeDrop,
        InnerOOB = h.innerOOB,
        NoAIL = h.noAIL,
        HasDropZone = h.hasDZ,
        IslandGreen = h.islandGreen,
    };

    private static CourseTeeDistance MapTeeDistance(GkdTee t) => new()
    {
        TeeType = t.TeeType ?? "",
        Enabled = t.Enabled,
        Distance = t.Distance,
        Position = MapPos(t.Position),
    };

    private static Position3D? MapPos(GkdPos? p) => p is null ? null : new Position3D(p.x, p.y, p.z);

    // --- Internal DTOs for JSON deserialization ---

    private sealed class GkdJson
    {
        public JsonElement gkversion { get; set; }
        public string? CourseName { get; set; }
        public string? Homage { get; set; }
        public string? Designer { get; set; }
        public string? CourseImageFileName { get; set; }
        public string? ObjectTextureFileName { get; set; }
        public string? DescriptionTxtFileName { get; set; }
        public float WindDirectionDefault { get; set; }
        public int WindStrengthDefault { get; set; }
        public int FairwayFirmnessDefault { get; set; } = 1;
        public int GreenFirmnessDefault { get; set; } = 1;
        public int DefaultStimp { get; set; } = 2;
        public int MaxStimp { get; set; } = 5;
        public float CameraDistance { get; set; }
        public bool HideInactivePins { get; set; }
        public bool IsMiniGolf { get; set; }
        public int region { get; set; }
        public int hazardCount { get; set; }
        public float altitude { get; set; }
        public float altitudeV2 { get; set; }
        public float elevation { get; set; }
        public int unitOfMeasure { get; set; }
        public float slope { get; set; }
        public int par { get; set; }
        public int teeTypeCount { get; set; }
        public bool HasRange { get; set; }
        public GkdPos? RangeTee { get; set; }
        public GkdPos? RangeAim { get; set; }
        public GkdOOB? pOOB { get; set; }
        public string? BlackSR { get; set; }
        public string? WhiteSR { get; set; }
        public string? GreenSR { get; set; }
        public string? BlueSR { get; set; }
        public string? YellowSR { get; set; }
        public string? RedSR { get; set; }
        public string? JuniorSR { get; set; }
        public string? PAR3SR { get; set; }
        public List<GkdHole>? Holes { get; set; }
        public List<GkdHazard>? Hazards { get; set; }
        public List<GkdTee>? TeeTypeTotalDistance { get; set; }
        public List<string>? ArbBundles { get; set; }
    }

    private sealed class GkdHole
    {
        public bool Enabled { get; set; }
        public int HoleNumber { get; set; }
        public int Par { get; set; }
        public int Index { get; set; }
        public List<GkdTee>? Tees { get; set; }
        public List<GkdPin>? Pins { get; set; }
    }

    private sealed class GkdTee
    {
        public string? TeeType { get; set; }
        public bool Enabled { get; set; }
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
        public int pointCount { get; set; }
        public List<GkdPos>? coords { get; set; }
        public GkdPos? DZpos { get; set; }
        public bool freeDrop { get; set; }
        public bool innerOOB { get; set; }
        public bool noAIL { get; set; }
        public bool hasDZ { get; set; }
        public bool islandGreen { get; set; }
    }

    private sealed class GkdOOB
    {
        public int pointCount { get; set; }
        public List<GkdPos>? coords { get; set; }
    }

    private sealed class GkdPos
    {
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }
}
