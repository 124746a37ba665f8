using CourseTools.Core.Models;
using CourseTools.Pipeline.IO;

namespace CourseTools.Pipeline.Models;

/// <summary>
/// World extents of a course. Units: metres, X = East, Z = North.
/// </summary>
public sealed record CourseBounds : WorldBounds
{
	public CourseBounds(float xmin, float xmax, float zmin, float zmax) : base(
		xmin,
		xmax,
		zmin,
		zmax)
	{
	}

	/// <summary>
	/// Derive course bounds from authored coordinates in a <see cref="CourseDescription"/>.
	/// Uses tees, pins, hazard boundaries, the OOB polygon and the range tee and aim point —
	/// geometry that is present regardless of whether streams have been exported.
	/// <paramref name="marginFrac"/> adds a configurable border around the union extent.
	/// </summary>
	public static CourseBounds FromCourseDetail(CourseDescription course, float marginFrac = 0.03f)
	{
		var xs = new List<float>();
		var zs = new List<float>();

		void Add(CoursePoint? pos)
		{
			if (pos == null)
				return;
			xs.Add((float)pos.X);  // East/West - already in Unity space
			zs.Add((float)pos.Z);  // North/South - already in Unity space
		}

		foreach (var hole in course.Holes)
		{
			foreach (var tee in hole.Tees)
				Add(tee.Position);
			foreach (var pin in hole.Pins)
				Add(pin.Position);
		}

		foreach (var poly in course.Hazards)
			foreach (var pt in poly.Coords)
				Add(pt);

		var oob = course.PeripheralOob;  // Already in Unity space
		if (oob != null)
			foreach (var pt in oob.Coords)
				Add(pt);

		var practiceTee = course.RangeTee;
		// Testing whether either one is non-zero is important because
		// rather than being null, when not set,
		// these fields are default-initialised 0:0.
		if (practiceTee != null && (practiceTee.X != 0 || practiceTee.Z != 0))
			Add(practiceTee);  // Already in Unity space

		var practiceAim = course.RangeAim;
		if (practiceAim != null && (practiceAim.X != 0 || practiceAim.Z != 0))
			Add(practiceAim);  // Already in Unity space

		if (xs.Count == 0 || zs.Count == 0)
			throw new InvalidOperationException("Course has no plottable coordinates.");

		float xRaw = xs.Min();
		float xMax = xs.Max();
		float zRaw = zs.Min();
		float zMax = zs.Max();

		float xMargin = (xMax - xRaw) * marginFrac;
		float zMargin = (zMax - zRaw) * marginFrac;

		return new CourseBounds(
			xRaw - xMargin,
			xMax + xMargin,
			zRaw - zMargin,
			zMax + zMargin
		);
	}

	/// <summary>
	/// Derive course bounds for hillshade/SVG rasterisation.
	/// Starts from the authored <see cref="FromCourseDetail"/> bounds, then intersects
	/// with the collider stream spatial footer if it is available, so the raster stays
	/// within the area the stream covers.
	/// Falls back to authored bounds when the footer is absent.
	/// </summary>
	public static CourseBounds ForRasterization(CourseDescription course, string streamPath, float marginFrac = 0.05f)
	{
		var authored = FromCourseDetail(course, marginFrac);
		var footer   = ColliderStreamReader.ReadStreamFooter(streamPath);
		if (footer == null)
			return authored;

		var s = footer.Value.Bounds;
		return new CourseBounds(
			MathF.Max(s.Xmin, authored.Xmin),
			MathF.Min(s.Xmax, authored.Xmax),
			MathF.Max(s.Zmin, authored.Zmin),
			MathF.Min(s.Zmax, authored.Zmax)
		);
	}
}
