namespace WelmeTor.Services.ZaltaRia;

/// <summary>One spool row encoded to a still: its wire kind, file and pixel size.</summary>
public sealed record RenderedCapture(string Kind, string Path, int Width, int Height);
