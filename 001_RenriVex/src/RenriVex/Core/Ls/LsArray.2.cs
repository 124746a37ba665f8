namespace RenriVex.Core.Ls;

public enum LsArray
{
    D,
    I,
    F1,
    F2,
    L1,
    L2,
}
