/*
 * Holds one Track poll's result: the next return state, whether to drive the projector, and any
 * event to report.
 */
namespace WelmeTor.Services.Projector;

/// <summary>
/// Pass State back as Track's prior; Drive stays false once GaveUp is set, until a restart or an
/// identity change.
/// </summary>
public readonly record struct ProjectorReturnStep(
    ProjectorReturnState State, bool Drive, ProjectorReturnEvent Event);
