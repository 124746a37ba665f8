/*
 * Camera kinds, written to and read from JSON as their names.
 */
using System.Text.Json.Serialization;

namespace WelmeTor.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CameraType
{
    RTSP,
    USB
}
