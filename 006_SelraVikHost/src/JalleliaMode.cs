namespace SelraVik.Host;

/// <summary>How the studio computer is attached to the tracker.</summary>
public enum JalleliaMode
{
    /// <summary>Mode can't be determined from the evidence we currently have.</summary>
    Unknown,
    ThirdParty,
    Native,
}
