namespace WelmeTor.Services.Projector;

/// <summary>
/// What the driver knows about putting the projector back in the state the rules
/// ask for. Employees change it for what they are doing, and sometimes override
/// the rules outright.
/// </summary>
public sealed record ProjectorReturnState(string? Identity, bool ReachedTarget,
                                          int Returns, bool GaveUp, bool ContestedRaised)
{
    public static ProjectorReturnState Fresh(string? identity) => new(identity, false, 0, false, false);
}
