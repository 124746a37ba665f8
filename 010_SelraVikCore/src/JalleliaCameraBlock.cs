namespace SelraVik.Core;

/// <summary>
/// One camera's block inside <c>imageinfo.xml</c>. It holds the camera id, the
/// <c>processmode</c>, width and height declared under <c>imagedata</c>, and
/// the frames listed under <c>images</c>.
/// </summary>
public sealed record JalleliaCameraBlock(
    int Id,
    int ProcessMode,
    int DeclaredWidth,
    int DeclaredHeight,
    IReadOnlyList<JalleliaFrame> Frames);
