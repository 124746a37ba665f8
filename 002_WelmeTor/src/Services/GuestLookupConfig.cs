namespace WelmeTor.Services;

/// <summary>
/// Pins the player-identification lookup method. The Contact field's label,
/// validation message, and the lookup parameters are all derived from
/// <see cref="Enabled"/>, so changing it restyles the field and routes the
/// entered value into the right lookup parameter.
/// </summary>
public static class GuestLookupConfig
{
    public static readonly GuestLookupMethod Enabled = GuestLookupMethod.Email;

    public static bool IsEnabled(GuestLookupMethod method) => (Enabled & method) == method;

    /// <summary>The Contact field's label — derived from whatever methods
    /// <see cref="Enabled"/> currently carries.</summary>
    public static string ContactFieldLabel =>
        (IsEnabled(GuestLookupMethod.Email), IsEnabled(GuestLookupMethod.Phone)) switch
        {
            (true, true) => "Email or phone:",
            (true, false) => "Email:",
            (false, true) => "Phone:",
            _ => "Contact:",
        };

    public static string MissingContactError =>
        (IsEnabled(GuestLookupMethod.Email), IsEnabled(GuestLookupMethod.Phone)) switch
        {
            (true, true) => "Please enter an email address or phone number.",
            (true, false) => "Please enter an email address.",
            (false, true) => "Please enter a phone number.",
            _ => "Please enter contact info.",
        };

    /// <summary>Decides which value goes into the EMAIL lookup parameter and
    /// which into the PHONE parameter for a single free-text entry, based on
    /// what <see cref="Enabled"/> offers.</summary>
    public static (string? Email, string? Phone) ParseContact(string contact)
    {
        var email = IsEnabled(GuestLookupMethod.Email);
        var phone = IsEnabled(GuestLookupMethod.Phone);
        if (email && phone)
        {
            return contact.Contains('@')
                ? (contact, null)
                : (null, contact);
        }
        if (email) return (contact, null);
        if (phone) return (null, contact);
        return (null, null);
    }
}
