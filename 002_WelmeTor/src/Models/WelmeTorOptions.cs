/*
 * Option classes for starting and arranging two external programs. Every setting is nullable, so a
 * value left unset stays null rather than becoming false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelmeTor.Services;

namespace WelmeTor.Models;

public class GsproRunOptions
{
    /// <summary>
    /// A null here means the setting was never given, which is kept apart from an explicit false.
    /// </summary>
    public bool? Managed { get; set; }
    public string? StartVia { get; set; }
    public bool? KeepOn { get; set; }
    public bool? OneCopy { get; set; }
    public bool? KeepOff { get; set; }
}

public class GsproWindowsOptions
{
    public bool? BringToFront { get; set; }
    public GsproConnectOptions? Connect { get; set; }
}

public class JalleliaOptions
{
    public JalleliaRunOptions? Run { get; set; }
    public JalleliaWindowsOptions? Windows { get; set; }
}

public class JalleliaRunOptions
{
    public bool? Managed { get; set; }
    public string? App { get; set; }
    public bool? KeepOn { get; set; }
    public bool? KeepOff { get; set; }
}
