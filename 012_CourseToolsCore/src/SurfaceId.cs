/*
 * Gives each surface a classifier emits a byte value equal to its SurfaceConstants id, so a
 * surface casts straight to the stored id; several names differ from their constants (Road is
 * Concrete, Fringe is SemiRough, Hazard is DeepRough, OutOfBounds is None).
 */
using CourseTools.Core.Constants;

namespace CourseTools.Core;

/// <summary>The surfaces a classifier emits, as <see cref="SurfaceConstants"/> ids.</summary>
public enum SurfaceId : byte
{
    Rough = SurfaceConstants.Rough,
    Fairway = SurfaceConstants.Fairway,
    Road = SurfaceConstants.Concrete,
    Green = SurfaceConstants.Green,
    HoleCup = SurfaceConstants.HoleCup,
    Bunker = SurfaceConstants.Sand,
    Fringe = SurfaceConstants.SemiRough,
    Water = SurfaceConstants.Water,
    Teeing = SurfaceConstants.Tee,
    Hazard = SurfaceConstants.DeepRough,
    OutOfBounds = SurfaceConstants.None,
    Building = SurfaceConstants.Building,
}
