/*
 * Enums for following projector power; LocalWindowVerdict defaults to Stands, the others to None.
 */
namespace WelmeTor.Services.Projector;

public enum LocalWindowVerdict
{
    Stands,   
    Recorded, 
    Expired,  
    Replaced, 
}

public enum ProjectorFollowTarget
{
    None,
    On,
    Off,
}

public enum ProjectorReturnEvent
{
    None,
    GaveUpContradicted,
    Contested,
}
