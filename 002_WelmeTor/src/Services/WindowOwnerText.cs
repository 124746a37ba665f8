namespace WelmeTor.Services;

/// <summary>
/// Wording for who owns a window.
/// </summary>
public static class WindowOwnerText
{
    /// <summary>
    /// A short sentence saying which owner decides.
    /// </summary>
    public static string Decides(WindowOwner owner) => owner switch
    {
        WindowOwner.StaffUse => "the staff use decides",
        WindowOwner.StaffLock => "the lock decides",
        _ => "the bookings decide",
    };

    /// <summary>The owner's name alone.</summary>
    public static string Name(WindowOwner owner) => owner switch
    {
        WindowOwner.StaffUse => "the staff use",
        WindowOwner.StaffLock => "the lock",
        _ => "the bookings",
    };
}
