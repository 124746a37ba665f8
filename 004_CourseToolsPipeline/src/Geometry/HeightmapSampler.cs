/*
 * Maps a world X/Z point onto a row-major height grid and returns a bilinear blend of the four
 * surrounding grid values. The result is scaled by zFactor and raised by lift.
 */
using CourseTools.Pipeline.Raster;

namespace CourseTools.Pipeline.Geometry;

/// <summary>
/// Samples bilinearly interpolated Y from a DEM grid.
/// Height in the grid is in physical metres; zFactor and lift are applied at sample time.
/// </summary>
public sealed class HeightmapSampler
{
    private readonly float[] _height;
    private readonly int _rows, _cols;
    private readonly float _xmin, _xmax, _zmin, _zmax;
    private readonly float _zFactor;
    private readonly float _lift;

    public HeightmapSampler(TerrainGrid grid, float zFactor, float lift)
    {
        _height = grid.Height;
        _rows   = grid.GridRows;
        _cols   = grid.GridCols;
        _xmin   = grid.Extent[0];
        _xmax   = grid.Extent[1];
        _zmin   = grid.Extent[2];
        _zmax   = grid.Extent[3];
        _zFactor = zFactor;
        _lift    = lift;
    }

    public float SampleY(float x, float z)
    {
        // With an empty grid there is nothing to interpolate, so only the lift is returned.
        if (_rows == 0 || _cols == 0) return _lift;

        float u = (x - _xmin) / (_xmax - _xmin);
        float v = (z - _zmin) / (_zmax - _zmin);
        // Clamping makes points outside the extent take the height of the nearest edge.
        float colF = Math.Clamp(u * (_cols - 1), 0, _cols - 1);
        float rowF = Math.Clamp(v * (_rows - 1), 0, _rows - 1);

        // Capping at cols-2 keeps c0+1 in range. For example, with cols=5 and colF=4, c0=3 and
        // fc=1, so h10 gets full weight.
        int c0 = Math.Min((int)MathF.Floor(colF), _cols - 2);
        int r0 = Math.Min((int)MathF.Floor(rowF), _rows - 2);
        float fc = colF - c0;
        float fr = rowF - r0;

        // Row-major index: row times column count plus column.
        float h00 = _height[r0 * _cols + c0];
        float h10 = _height[r0 * _cols + c0 + 1];
        float h01 = _height[(r0 + 1) * _cols + c0];
        float h11 = _height[(r0 + 1) * _cols + c0 + 1];

        float y = (h00 * (1 - fc) + h10 * fc) * (1 - fr) +
                  (h01 * (1 - fc) + h11 * fc) * fr;

        return y * _zFactor + _lift;
    }
}
