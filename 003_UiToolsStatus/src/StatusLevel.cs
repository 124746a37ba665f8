/*
 * Defines the levels a status entry can report.
 */
namespace UiTools.Status;

public enum StatusLevel
{
    Pending,
    Ok,
    Warn,
    Bad,
    Info,
    None,
    Accepted,
    Fail,
    Unknown
}
