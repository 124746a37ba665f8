namespace WelmeTor.Models;

public static class ErrorMessages
{
    public static string FormatEnrollmentError(string? error) => error switch
    {
        "invalid_enrollment_token" => "Invalid enrollment passphrase. Please check and try again.",
        "facility_inactive"        => "This facility is no longer active. Please contact your administrator.",
        _                          => error ?? "Enrollment failed."
    };

    private const string AccountDisabled =
        "This facility is no longer active. If you believe this is an error, please contact support at support@helpdesk.example.";
}
