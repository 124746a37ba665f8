/*
 * Enums for ScaleD3d11Verdict, the screen resize mode, and screen recorder rungs.
 */
namespace WelmeTor.Services.Video;

public enum ScaleD3d11Verdict
{
    Usable,
    NotUsable,
    Indeterminate,
}

public enum ScreenResize
{
    None,
    Cpu,
    Gpu,
}

public enum ScreenRecorderRung
{
    Normal,
    NoGpuResize,
    StockFfmpeg,
}
