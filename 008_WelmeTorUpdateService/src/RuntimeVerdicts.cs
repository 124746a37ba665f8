/*
 * Two plain enums that list the runtime integrity states and the runtime verdicts.
 */
namespace WelmeTor.UpdateService;

public enum RuntimeIntegrityState
{
    Intact,
    Unknown,
    Removed,
    RemovedNoReplacement,
}

public enum RuntimeVerdict
{
    Intact,
    Unknown,
    Suspected,
    Restart,
    Stranded,
}
