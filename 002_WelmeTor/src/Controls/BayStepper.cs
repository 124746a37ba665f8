/*
 * Declares two callback delegates, one for asking a typed length and one for a per-app mode
 * choice, plus step, width and row enums.
 */
using System.Windows;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Controls;

public delegate void AskTypedLength(string title, bool endTime,
    Func<string, string?>? validate,
    Action<string> accept);

public delegate void AskPerApp(AppMode current,
    Action<AppMode> accept,
    StaffModeOffer offer,
    PerAppHolder holder);

/// <summary>
/// None is zero, so default(BayStep) is None.
/// </summary>
public enum BayStep
{
    None,
    Tight,
    Close,
    Gap,
    Section,
    Pad,
    WidePad,
    Hair,
    Micro,
}

/// <summary>
/// FullInside is 2 less than Full, FullCard is 60 less than Full, and FullCardContent is 60 less
/// than FullCard.
/// </summary>
public static class BayWidths
{
    public const double Narrow = 420;
    public const double Small = 760;
    public const double Medium = 1040;
    public const double Wide = 1400;
    public const double Full = 1680;
    public const double FullInside = 1678;
    public const double FullCard = 1620;
    public const double FullCardContent = 1560;
}

/// <summary>
/// SetTime is 3 in LockRow and in UnlockRow, but 2 in LengthRow.
/// </summary>
public enum LockRow
{
    LockAgain,
    EndNow,
    UntilNext,
    SetTime,
}

public enum UnlockRow
{
    ThisBooking,
    NextBooking,
    UntilNext,
    SetTime,
}

public enum LengthRow
{
    ThisBooking,
    NextBooking,
    SetTime,
}
