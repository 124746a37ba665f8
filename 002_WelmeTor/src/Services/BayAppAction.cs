/*
 * Names the bay app actions: none, start, stop and restart.
 */
namespace WelmeTor.Services;

public enum BayAppAction
{
    None,
    Start,
    Stop,
    Restart,
}
