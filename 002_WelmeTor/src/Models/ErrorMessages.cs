/*
 * Turns server error codes from enrollment and activation into user-facing text. Unknown codes
 * pass through unchanged, and a null code gets a generic fallback.
 */
namespace WelmeTor.Models;

public static class ErrorMessages
{
    public static string FormatEnrollmentError(string? error) => error switch
    {
        "invalid_enrollment_token" => "Invalid enrollment passphrase. Please check and try again.",
        "facility_inactive"        => "This facility is no longer active. Please contact your administrator.",
        _                          => error ?? "Enrollment failed."
    };

    /// <summary>
    /// The guarded arm needs maxLicenses, and a missing active count is shown as the limit. So code
    /// license_limit_reached with max 5 and no count reads "5 of 5 computers"; with no max it falls
    /// to the generic wording.
    /// </summary>
    public static string FormatActivationError(string? error, int? maxLicenses, int? activeCount) => error switch
    {
        "license_limit_reached" when maxLicenses is not null =>
            $"License limit reached: {activeCount ?? maxLicenses} of {maxLicenses} computers are active. Deactivate another computer and try again.",
        "license_limit_reached"    => "All licenses are in use. Deactivate another computer and try again.",
        "account_disabled"         => AccountDisabled,
        _                          => error ?? "Activation failed."
    };

    private const string AccountDisabled =
        "This facility is no longer active. If you believe this is an error, please contact support at support@helpdesk.example.";
}
