/*
 * Describes where a camera stack is installed and derives its binary, cache, log-configuration and
 * protocol folders from the root and the IsBundled flag. All returns two layouts in a fixed order,
 * bundled first and the standalone one second. It takes each root from its environment variable
 * when that names an existing directory. Defaults returns the same two layouts with the fallback
 * roots only, ignoring the environment. The variable-name fields are carried for callers and no
 * derivation here reads them.
 */
namespace RenriVex.Core.Configuration;

using System;
using System.Collections.Generic;
using System.IO;

public readonly record struct CameraStackLayout(
    string Root,
    string RootVariable,
    string CacheVariable,
    string LogConfigVariable,
    string? ClProtocolVariable,
    bool IsBundled)
{
    public string BinDirectory => Path.Combine(Root, "bin", "Win64_x64");

    public string DefaultCache => IsBundled
        ? Path.Combine(ProgramData, "CREVIS", "GenICam", "cache")
        : Path.Combine(ProgramData, "GenICam", "xml", "cache");

    public string DefaultLogConfig => IsBundled
        ? Path.Combine(ProgramData, "CREVIS", "GenICam", "log")
        : Path.Combine(Root, "log", "config", "DebugLogging.properties");

    /// <summary>
    /// Only bundled layouts get a protocol folder, placed beside the root: a root ending in
    /// MCam40\genicam gives MCam40\CLProtocol. When Root has no parent, Root itself is used.
    /// </summary>
    public string? DefaultClProtocol => IsBundled
        ? Path.Combine(Path.GetDirectoryName(Root) ?? Root, "CLProtocol")
        : null;

    private static string ProgramData =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    public static string CrevisRoot(string programFiles) =>
        Path.Combine(programFiles, "CREVIS", "Cameras", "MCam40");

    public static IEnumerable<CameraStackLayout> All(string programFiles, string crevis)
    {
        yield return new CameraStackLayout(
            Resolve("CREVIS_GENICAM_ROOT_V2_4", Path.Combine(crevis, "genicam")),
            "CREVIS_GENICAM_ROOT_V2_4",
            "CREVIS_GENICAM_CACHE_V2_4",
            "CREVIS_GENICAM_LOG_CONFIG_V2_4",
            "CREVIS_GENICAM_CLPROTOCOL",
            IsBundled: true);
        yield return new CameraStackLayout(
            Resolve("GENICAM_ROOT_V2_3", Path.Combine(programFiles, "GenICam_v2_3")),
            "GENICAM_ROOT_V2_3",
            "GENICAM_CACHE_V2_3",
            "GENICAM_LOG_CONFIG_V2_3",
            null,
            IsBundled: false);
    }

    public static IEnumerable<CameraStackLayout> Defaults(string programFiles, string crevis)
    {
        yield return new CameraStackLayout(
            Path.Combine(crevis, "genicam"),
            "CREVIS_GENICAM_ROOT_V2_4", "CREVIS_GENICAM_CACHE_V2_4",
            "CREVIS_GENICAM_LOG_CONFIG_V2_4",
            "CREVIS_GENICAM_CLPROTOCOL",
            IsBundled: true);
        yield return new CameraStackLayout(
            Path.Combine(programFiles, "GenICam_v2_3"),
            "GENICAM_ROOT_V2_3", "GENICAM_CACHE_V2_3",
            "GENICAM_LOG_CONFIG_V2_3",
            null,
            IsBundled: false);
    }

    /// <summary>
    /// The variable wins only when it is set, non-empty and names an existing directory. An unset
    /// variable, an empty one, or one pointing at a missing folder or at a file all yield the
    /// fallback.
    /// </summary>
    internal static string Resolve(string variable, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        return value is { Length: > 0 } && Directory.Exists(value) ? value : fallback;
    }
}
