namespace WelmeTor.Services.Projector;

/// <summary>
/// What the projector should be doing depends on: a stand-down (which covers it),
/// the answer in force, whether a booking has started, and whether the projector
/// was asked for at the bay.
/// </summary>
public readonly record struct ProjectorFollowInput(
    ProjectorAnswerNow Answer, bool StoodDown, bool BookingStarted, bool AskedOnAtBay);

public readonly record struct ProjectorFollowDecision(ProjectorFollowTarget Target, string Why);
