/*
 * Tests SubscriptionService's activation and sign-in against LocalHttp. Its handler sees each
 * request's path and body and returns a status and body chosen by the test. ErrorMessages turns
 * the activation error code and licence counts into the text shown to staff.
 */
using System.Text.Json;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Tests.Services;

namespace WelmeTor.Tests.About;

/// <summary>The About tab's account sign-in and online activation against a stand-in of the server.</summary>
public class AboutTests
{
    [Fact]
    public async Task Activation_succeeds_only_when_the_server_accepts_and_carries_its_licence_counts()
    {
        // Each ActivateAsync call takes the next queued answer, so the three calls below see
        // success, the licence limit, then a non-JSON 502.
        var answers = new Queue<(int, string)>([
            (200, "{}"),
            (403, """{"error":"license_limit_reached","max_licenses":3,"active_count":3}"""),
            (502, "Bad Gateway"),
        ]);
        var requests = new List<(string Path, string Body)>();
        using var server = new LocalHttp((request, body) => { requests.Add((request.Url!.AbsolutePath, body)); return answers.Dequeue(); });
        var service = new SubscriptionService { ApiBaseUrl = server.BaseUrl };

        Assert.Equal(new ActivationResult(true, null), await service.ActivateAsync());
        Assert.Equal("/api/computer/activate", requests[0].Path);
        Assert.True(JsonDocument.Parse(requests[0].Body).RootElement.TryGetProperty("hardware_id", out _));

        // A JSON error body yields its error code and both licence counts. Here both counts are 3.
        Assert.Equal(new ActivationResult(false, "license_limit_reached", 3, 3), await service.ActivateAsync());
        // A 502 with a plain-text body yields a generic unavailable message and no counts.
        var unreachable = await service.ActivateAsync();
        Assert.False(unreachable.Success);
        Assert.Null(unreachable.MaxLicenses);
        Assert.StartsWith("Server is temporarily unavailable", unreachable.Error);
        // After the run ends on failures, the service reports not licensed.
        Assert.False(service.IsLicensed);
    }

    [Fact]
    public async Task A_refused_sign_in_leaves_the_service_signed_out_with_the_servers_reason()
    {
        string? path = null, sent = null;
        using var server = new LocalHttp((request, body) =>
        {
            (path, sent) = (request.Url!.AbsolutePath, body);
            return (401, """{"error":"Invalid email or password."}""");
        });
        var service = new SubscriptionService { ApiBaseUrl = server.BaseUrl };

        // The server's error text becomes the login message, and the service stays signed out with
        // no email.
        Assert.Equal(new LoginResult(false, "Invalid email or password."), await service.LoginAsync("pro@bay.test", "wrong"));
        Assert.Equal("/api/auth/login", path);
        Assert.Equal("pro@bay.test", JsonDocument.Parse(sent!).RootElement.GetProperty("email").GetString());
        Assert.False(service.IsAuthenticated);
        Assert.Null(service.Email);
    }

    [Fact]
    public void Activation_errors_read_as_the_licence_limit_the_disabled_account_or_the_servers_own_text()
    {
        // The second argument is the licence maximum and the third the active count: (3, 2) reads
        // "2 of 3".
        Assert.Equal("License limit reached: 2 of 3 computers are active. Deactivate another computer and try again.",
            ErrorMessages.FormatActivationError("license_limit_reached", 3, 2));
        Assert.StartsWith("All licenses are in use", ErrorMessages.FormatActivationError("license_limit_reached", null, null));
        Assert.Contains("contact support", ErrorMessages.FormatActivationError("account_disabled", null, null));
        // An unknown code is shown as it stands, even when counts are given. A null code gets the
        // generic failure text.
        Assert.Equal("No subscription.", ErrorMessages.FormatActivationError("No subscription.", 3, 3));
        Assert.Equal("Activation failed.", ErrorMessages.FormatActivationError(null, null, null));
    }
}
