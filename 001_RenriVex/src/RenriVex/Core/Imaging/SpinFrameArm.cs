/*
 * Three values numbered implicitly: Single 0, Composite 1, Unknown 2.
 */
namespace RenriVex.Core.Imaging;

public enum SpinFrameArm
{
    Single,
    Composite,
    Unknown,
}
