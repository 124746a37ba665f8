/*
 * Renders a course as one SVG document, with a hillshade image, surface fills, tree canopies and
 * their shadows, building footprints, penalty and out-of-bounds outlines, tee and pin markers,
 * hole labels and an optional watermark. BuildCourseSvg turns each layer into a list of SVG
 * fragments in world coordinates, with Z negated so that north points up. It joins each list into
 * one string, fills the named slots of the embedded "course.svg" template through
 * TemplateRenderer, gzips the result and bundles it with the hole JSON and the hillshade image.
 * BuildingFootprints turns 3D building meshes into 2D outlines by rasterizing them on a grid and
 * tracing the contours.
 */
namespace CourseTools.Pipeline.Output;

using System.Globalization;
using System.Security;
using System.Text;
using CourseTools.Core.Constants;
using CourseTools.Core.Models;
using CourseTools.Pipeline.Config;
using CourseTools.Pipeline.IO;
using CourseTools.Pipeline.Models;
using OpenCvSharp;

public static class SvgCourseBuilder
{
    public static SvgCourseData BuildCourseSvg(CourseDescription course,
        CourseBounds bounds, VectorizedRaster? vectorData = null, string? streamPath = null,
        byte[]? hillshadeImage = null, (float West, float East, float South, float North)? hillshadeExtent = null,
        string fallbackTitle = "Course", string? watermarkText = null,
        StreamGeometry? geometry = null)
    {
        float xmin = bounds.Xmin, xmax = bounds.Xmax, zmin = bounds.Zmin, zmax = bounds.Zmax;
        float width = bounds.Width, height = bounds.Height;

        // Flip Y: viewBox origin at (xmin, -zmax), renders −Z going down
        var viewBox = F($"{xmin:F2} {-zmax:F2} {width:F2} {height:F2}");

        // Hillshade background
        var hillshadeSvg = "";
        if (hillshadeImage is not null && hillshadeExtent.HasValue)
        {
            var ext = hillshadeExtent.Value;
            // The image is stretched to exactly the given extent, with its top edge at -North
            // after the flip; its href has to match the file name added to the output list further
            // down.
            hillshadeSvg = string.Create(CultureInfo.InvariantCulture,
                $"""<image x="{ext.West:F2}" y="{-ext.North:F2}" """ +
                $"""width="{ext.East - ext.West:F2}" height="{ext.North - ext.South:F2}" """ +
                $"""preserveAspectRatio="none" href="hillshade.webp"/>""");
        }

        var surfaceSvg = new List<string>();
        var canopySvg = new List<string>();
        var canopyShadowSvg = new List<string>();

        // Vectorized surfaces. Canopies get the gradient fill; at HD resolution
        // canopy polygons are not drawn.
        if (vectorData is not null)
        {
            // ToDictionary throws if two surfaces share an Id.
            var surfMap = vectorData.Surfaces.ToDictionary(s => s.Id);
            var hdCanopy = RenderScale.IsHd(vectorData.Resolution);

            // RenderOrder sets the paint order, because later paths are drawn over earlier ones,
            // and surfaces whose Id it does not list are never drawn; Ids past the end of the
            // color table are skipped too.
            foreach (var surfId in SurfaceConstants.RenderOrder)
            {
                if (!surfMap.TryGetValue(surfId, out var surface) || surfId >= SurfaceConstants.Colors.Length)
                    continue;
                var colorHex = OutputCommon.RgbCss(SurfaceConstants.Colors[surfId]);
                var isCanopy = CanopyIds.Contains(surfId);

                if (isCanopy)
                {
                    // At HD resolution canopySvg stays empty here, so the stream-tree fallback
                    // below runs whenever streamPath is given.
                    if (!hdCanopy)
                    {
                        foreach (var poly in surface.Polygons)
                        {
                            if (poly.Outer.Count < 3) continue;
                            var cx = poly.Outer.Average(p => p[0]);
                            var cz = poly.Outer.Average(p => p[1]);
                            // Whether a polygon is kept depends on the plain average of its
                            // vertices, so a polygon that is mostly outside the bounds but has its
                            // mean inside is kept whole, and the reverse case is dropped whole.
                            if (cx < xmin || cx > xmax || cz < zmin || cz > zmax) continue;

                            var pts = PointsString(poly.Outer);
                            canopySvg.Add($"""<polygon class="canopy" data-surface="{surface.Name}" """ +
                                $"""points="{pts}" fill="url(#canopy-grad)" stroke="none"/>""");
                            canopyShadowSvg.Add($"""<polygon points="{pts}"/>""");
                        }
                    }
                }
                else
                {
                    var d = SvgPathForSurface(surface);
                    if (!string.IsNullOrEmpty(d))
                        surfaceSvg.Add($"""<path data-surface="{surface.Name}" """ +
                            $"""d="{d}" fill="{colorHex}" fill-rule="evenodd" stroke="none"/>""");
                }
            }

            // Fallback canopies from stream trees when no canopy surfaces in vectorData
            if (canopySvg.Count == 0 && streamPath is not null)
            {
                // Trees come from the preloaded geometry when it is given, and otherwise they are
                // read from the stream file.
                var treeList = geometry is not null
                    ? OutputCommon.FilterTreesByBounds(geometry.Trees, bounds)
                    : OutputCommon.FilterTreesByBounds(streamPath, bounds);
                foreach (var tree in treeList)
                {
                    var cx = F($"{tree.X:F2}");
                    var cy = F($"{-tree.Z:F2}");
                    var r = F($"{tree.Radius:F2}");

                    canopySvg.Add($"""<circle class="canopy" cx="{cx}" cy="{cy}" """ +
                        $"""r="{r}" fill="url(#canopy-grad)" stroke="none"/>""");
                    canopyShadowSvg.Add($"""<circle cx="{cx}" cy="{cy}" r="{r}"/>""");
                }
            }
        }

        var buildingSvg = new List<string>();

        if (streamPath is not null)
        {
            // Buildings use the fill color in slot 23 of the surface color table.
            var buildingColor = OutputCommon.RgbCss(SurfaceConstants.Colors[23]);
            // Preloaded building meshes are used when present, so the stream file is read only
            // when geometry is null.
            var buildingMeshes = geometry?.Buildings
                ?? ColliderStreamReader.ExtractBuildingMeshes(streamPath);
            var footprints = BuildingFootprints(
                buildingMeshes,
                bounds);
            foreach (var outline in footprints)
            {
                var pts = new StringBuilder();
                for (int i = 0; i < outline.Length; i++)
                {
                    if (i > 0) pts.Append(' ');
                    pts.Append(F($"{outline[i].X:F2},{-outline[i].Z:F2}"));
                }
                buildingSvg.Add($"""<polygon class="building" points="{pts}" """ +
                    $"""fill="{buildingColor}" stroke="#555" stroke-width="0.3"/>""");
            }
        }

        var penaltySvg = new List<string>();

        // Penalty areas are drawn as blue outlines only, with no fill.
        foreach (var coords in CourseDetailProjection.ExtractHazardCoords(course))
        {
            var pts = PolyPoints(coords);
            var fillColor = "none";
            var strokeColor = "#1f4e85";
            penaltySvg.Add($"""<polygon class="penalty-area" points="{pts}" """ +
                $"""fill="{fillColor}" """ +
                $"""stroke="{strokeColor}" stroke-width="0.4"/>""");
        }

        var oobCoords = CourseDetailProjection.ExtractOobCoords(course);
        string oobSvg = "";
        if (oobCoords.Count > 0)
        {
            var pts = PolyPoints(oobCoords);
            oobSvg = $"""<polygon points="{pts}" fill="none" """ +
                $"""stroke="#888888" stroke-width="0.6" """ +
                $"""stroke-dasharray="3 3"/>""";
        }

        // Every marker size below scales from MarkerScale. With a scale of 1 the tee radius is
        // 1.6, pinH is 2, the pole is 6 long, the flag is 4.4 wide and 2.8 tall, and the label
        // font is 3.5 with a line gap of 3.675.
        var holeUi = CourseDetailProjection.PrepareHoleUiData(
            course, width, height, fallbackTitle);
        float glyphScale = holeUi.MarkerScale;
        float teeRadius = glyphScale * 1.6f;
        const float PinRatio = 2.0f;
        float pinH = glyphScale * PinRatio;
        float pinLength = pinH * 3f;
        float pinWidth = pinH * 2.2f;
        float pinMidy = pinH * 1.4f;
        float pinSw = glyphScale * 0.35f;
        float labelFont = glyphScale * 3.5f;
        float labelGap = labelFont * 1.05f;

        var teeSvg = new List<string>();
        var pinSvg = new List<string>();
        var labelSvg = new List<string>();

        foreach (var hole in holeUi.AllHoles)
        {
            foreach (var (teeType, (teeX, teeZ)) in hole.Tees)
            {
                // Tee types missing from TeeColors are drawn gray.
                var teeColor = ViewerConstants.TeeColors.GetValueOrDefault(teeType, "#999999");
                teeSvg.Add(string.Create(CultureInfo.InvariantCulture,
                    $"""<circle class="tee" data-hole="{hole.Number}" data-tee-type="{teeType}" """ +
                    $"""cx="{teeX:F2}" cy="{-teeZ:F2}" r="{teeRadius:F2}" """ +
                    $"""fill="{teeColor}" stroke="#222222" stroke-width="0.3"/>"""));
            }

            foreach (var (pinLabel, (pinX, pinZ)) in hole.Pins)
            {
                // The flag is a triangle in local coordinates above the pin, because negative y
                // points up. With a scale of 1 its points are 0,-6, 4.4,-4.6 and 0,-3.2, and the
                // transform on the group moves it to the pin's position.
                var flagPts = string.Create(CultureInfo.InvariantCulture,
                    $"0,{-pinLength:F2} {pinWidth:F2},{-pinLength + pinMidy / 2f:F2} 0,{-pinLength + pinMidy:F2}");
                pinSvg.Add(string.Create(CultureInfo.InvariantCulture,
                    $"""<g class="pin" data-hole="{hole.Number}" data-pin-day="{pinLabel}" """ +
                    $"""transform="translate({pinX:F2} {-pinZ:F2})">""" +
                    $"""<g class="pin-shape">""" +
                    $"""<line x1="0" y1="0" x2="0" y2="{-pinLength:F2}" """ +
                    $"""stroke="#222" stroke-width="{pinSw:F2}" stroke-linecap="round"/>""" +
                    $"""<polygon points="{flagPts}" fill="#d81b1b" """ +
                    $"""stroke="#4a0000" stroke-width="0.3"/>""" +
                    $"""</g></g>"""));
            }

            // Labels sit up and to the right of the longest tee, offset by 1.2 tee radii (1.92
            // with a scale of 1). The par line sits one labelGap below the number, since SVG y
            // grows downward.
            if (hole.LongestTee is (var midX, var midZ))
            {
                float labelX = midX + teeRadius * 1.2f;
                float labelNumberY = -midZ - teeRadius * 1.2f;
                float labelParY = labelNumberY + labelGap;

                labelSvg.Add(string.Create(CultureInfo.InvariantCulture,
                    $"""<text data-label-kind="hole-number" x="{labelX:F2}" """ +
                    $"""y="{labelNumberY:F2}" """ +
                    $"""font-size="{labelFont:F2}" """ +
                    $"""fill="#000000">{hole.Number}</text>"""));

                labelSvg.Add(string.Create(CultureInfo.InvariantCulture,
                    $"""<text data-label-kind="hole-par" x="{labelX:F2}" """ +
                    $"""y="{labelParY:F2}" """ +
                    $"""font-size="{labelFont:F2}" """ +
                    $"""fill="#000000">Par {hole.Par}</text>"""));
            }
        }

        // Route lines get a stroke width of at least 0.6 world units, however small the marker
        // scale is.
        var lineStrokeWorld = MathF.Max(glyphScale * 0.6f, 0.6f);

        var attributionSvg = "";
        if (!string.IsNullOrEmpty(watermarkText))
        {
            // The font size is 1.5% of the smaller view dimension, with a floor of 0.8; for a 400
            // by 300 view that gives 4.5, with a margin of 2.7. The text is anchored at its end,
            // near xmax and -zmin, so it sits in the lower right corner of the flipped view.
            float fontSize = MathF.Max(MathF.Min(width, height) * 0.015f, 0.8f);
            float margin = fontSize * 0.6f;
            float textX = xmax - margin;
            float textY = -zmin - margin;
            // Escaping the watermark keeps characters such as < and & from breaking the markup
            // around it.
            var safeText = SecurityElement.Escape(watermarkText);
            attributionSvg = string.Create(CultureInfo.InvariantCulture,
                $"""<g id="attribution" pointer-events="none" aria-hidden="true">""" +
                $"""<text x="{textX:F2}" y="{textY:F2}" font-size="{fontSize:F2}" """ +
                $"""text-anchor="end" font-family="Segoe UI,system-ui,-apple-system,sans-serif" """ +
                $"""font-weight="600" fill="#000" """ +
                $"""paint-order="stroke" stroke="#fff" stroke-width="{fontSize * 0.18:F2}" """ +
                $"""stroke-linejoin="round">{safeText}</text>""" +
                $"""</g>""");
        }

        var (shadowDx, shadowDy) = ViewerConstants.SunShadowOffsetSvg(1.8f);

        // These keys must match the placeholders in course.svg, because any placeholder without a
        // key is left in the output as literal text.
        var vars = new Dictionary<string, string>
        {
            ["view_box"] = viewBox,
            ["svg_width"] = F($"{width:F2}"),
            ["svg_height"] = F($"{height:F2}"),
            ["surface_svg"] = string.Join("\n", surfaceSvg),
            ["penalty_svg"] = string.Join("\n", penaltySvg),
            ["oob_svg"] = oobSvg,
            ["hillshade_svg"] = hillshadeSvg,
            ["building_svg"] = string.Join("\n", buildingSvg),
            ["shadow_dx"] = F($"{shadowDx}"),
            ["shadow_dy"] = F($"{shadowDy}"),
            ["canopy_shadow_svg"] = string.Join("\n", canopyShadowSvg),
            ["canopy_svg"] = string.Join("\n", canopySvg),
            ["line_stroke_world"] = F($"{lineStrokeWorld:F2}"),
            ["tee_markers"] = string.Join("\n", teeSvg),
            ["pin_markers"] = string.Join("\n", pinSvg),
            ["hole_labels"] = string.Join("\n", labelSvg),
            ["attribution_svg"] = attributionSvg,
        };

        var svgContent = TemplateRenderer.Render("course.svg", vars);
        // Only the gzipped bytes go into the file list, while the uncompressed text is also
        // returned in SvgContent.
        var compressed = GzipHelper.Compress(Encoding.UTF8.GetBytes(svgContent));

        var files = new List<ViewerFile>
        {
            new() { Name = "course.svg.gz", Data = compressed },
            new() { Name = "holes.json", Data = Encoding.UTF8.GetBytes(holeUi.HoleJson) },
        };
        // The image file needs only hillshadeImage, but the image element that points to it also
        // needs hillshadeExtent.
        if (hillshadeImage is not null)
            files.Add(new ViewerFile { Name = "hillshade.webp", Data = hillshadeImage });

        return new SvgCourseData
        {
            SvgContent = svgContent,
            HillshadeImage = hillshadeImage,
            HillshadeExtent = hillshadeExtent,
            HoleUi = holeUi,
            Files = files,
        };
    }

    /// <summary>
    /// Each mesh is projected onto the XZ plane and its triangles are painted into a mask with
    /// cells of resolution world units and 2 cells of padding on each side. The outer contours of
    /// the mask are then simplified and mapped back to world coordinates. A mesh can yield zero,
    /// one or several outlines.
    /// </summary>
    internal static List<(float X, float Z)[]> BuildingFootprints(
        List<BuildingMesh> meshes, CourseBounds bounds, float resolution = 0.2f)
    {
        var results = new List<(float X, float Z)[]>();

        foreach (var mesh in meshes)
        {
            float xSum = 0, zSum = 0;
            float meshXmin = float.MaxValue, meshZmin = float.MaxValue;
            float meshXmax = float.MinValue, meshZmax = float.MinValue;
            int vc = mesh.VertexCount;
            for (int i = 0; i < vc; i++)
            {
                float vx = mesh.Vertices[i * 3];
                float vz = mesh.Vertices[i * 3 + 2];
                xSum += vx;
                zSum += vz;
                if (vx < meshXmin) meshXmin = vx;
                if (vx > meshXmax) meshXmax = vx;
                if (vz < meshZmin) meshZmin = vz;
                if (vz > meshZmax) meshZmax = vz;
            }
            // A mesh with no vertices gets a NaN centroid, which passes the centroid test because
            // every comparison with NaN is false. Its box, though, still holds the starting
            // extremes, so the overlap test below drops it.
            float cx = xSum / vc, cz = zSum / vc;
            if (cx < bounds.Xmin || cx > bounds.Xmax
                || cz < bounds.Zmin || cz > bounds.Zmax)
                continue;

            if (meshXmax < bounds.Xmin || meshXmin > bounds.Xmax
                || meshZmax < bounds.Zmin || meshZmin > bounds.Zmax)
                continue;

            // The extra 5 cells are 2 of padding on each side plus 1 for the truncated remainder.
            // A mesh 10 units wide at 0.2 gets 55 columns, and its far edge lands at column 52.
            var cols = (int)((meshXmax - meshXmin) / resolution) + 4 + 1;
            var rows = (int)((meshZmax - meshZmin) / resolution) + 4 + 1;
            if (cols < 3 || rows < 3) continue;

            using var mask = new Mat(rows, cols, MatType.CV_8UC1, Scalar.All(0));

            // Triangle indices address the flat vertex array in steps of 3 (x, y, z). Only x and z
            // are used, so height is ignored, and coordinates are truncated onto the grid.
            for (int ti = 0; ti < mesh.TriangleCount; ti++)
            {
                int i0 = mesh.Triangles[ti * 3];
                int i1 = mesh.Triangles[ti * 3 + 1];
                int i2 = mesh.Triangles[ti * 3 + 2];

                var triPts = new Point[]
                {
                    new((int)((mesh.Vertices[i0 * 3] - meshXmin) / resolution + 2), (int)((mesh.Vertices[i0 * 3 + 2] - meshZmin) / resolution + 2)),
                    new((int)((mesh.Vertices[i1 * 3] - meshXmin) / resolution + 2), (int)((mesh.Vertices[i1 * 3 + 2] - meshZmin) / resolution + 2)),
                    new((int)((mesh.Vertices[i2 * 3] - meshXmin) / resolution + 2), (int)((mesh.Vertices[i2 * 3 + 2] - meshZmin) / resolution + 2)),
                };
                // Filling every triangle builds the union of the mesh's projection, so overlapping
                // or shared triangles merge into one solid area.
                Cv2.FillPoly(mask, new[] { triPts }, Scalar.All(255), LineTypes.Link8);
            }

            // External retrieval keeps outer boundaries only, so courtyards and other inner holes
            // are lost; ApproxSimple collapses straight runs of pixels to their endpoints.
            Cv2.FindContours(mask, out var contours, out _,
                RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            // The area threshold is 2 square world units expressed in cells, which is 50 cells at
            // the default resolution of 0.2.
            var minArea = 2f / (resolution * resolution);
            foreach (var contour in contours)
            {
                if (Cv2.ContourArea(contour) < minArea)
                    continue;

                // The simplification tolerance is 1.5 cells, or 0.3 world units at the default
                // resolution.
                var approx = Cv2.ApproxPolyDP(contour, 1.5, true);
                if (approx.Length < 3) continue;

                // Subtracting the 2-cell padding and scaling back reverses the rasterization
                // mapping, so points land on the grid snapped to the mesh minimum.
                var pts = new (float X, float Z)[approx.Length];
                for (int i = 0; i < approx.Length; i++)
                    pts[i] = (
                        (approx[i].X - 2) * resolution + meshXmin,
                        (approx[i].Y - 2) * resolution + meshZmin
                    );

                results.Add(pts);
            }
        }

        return results;
    }
    /// <summary>
    /// Surfaces with these Ids are drawn as canopy polygons with the gradient fill, not as flat
    /// surface paths.
    /// </summary>
    static readonly HashSet<int> CanopyIds = [17, 21];

    /// <summary>
    /// Each outer ring and each hole ring becomes its own closed subpath. The holes are cut out by
    /// the evenodd fill rule set on the path element, not by the direction of the rings. Rings with
    /// fewer than 3 points are dropped, and a surface with no usable rings returns an empty string,
    /// which the caller skips.
    /// </summary>
    static string SvgPathForSurface(VectorizedSurface surface)
    {
        var parts = new List<string>();
        foreach (var poly in surface.Polygons)
        {
            if (poly.Outer.Count >= 3)
            {
                var outer = string.Join(" L ", poly.Outer.Select(p =>
                    F($"{p[0]:F2},{-p[1]:F2}")));
                parts.Add($"M {outer} Z");
            }
            foreach (var hole in poly.Holes)
            {
                if (hole.Count >= 3)
                {
                    var holeStr = string.Join(" L ", hole.Select(p =>
                        F($"{p[0]:F2},{-p[1]:F2}")));
                    parts.Add($"M {holeStr} Z");
                }
            }
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// The second coordinate is negated here to match the flipped viewBox; PointsString does the
    /// same for rings.
    /// </summary>
    static string PolyPoints(List<(float X, float Z)> coords) =>
        string.Join(" ", coords.Select(c => F($"{c.X:F2},{-c.Z:F2}")));

    static string PointsString(List<float[]> ring) =>
        string.Join(" ", ring.Select(p => F($"{p[0]:F2},{-p[1]:F2}")));

    /// <summary>
    /// Formatting with the invariant culture keeps a dot as the decimal separator. Under a culture
    /// that uses a comma, the comma-separated coordinate pairs would otherwise be corrupted.
    /// </summary>
    static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
