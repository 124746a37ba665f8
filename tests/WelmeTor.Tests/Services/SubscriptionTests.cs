using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

/// <summary>The start-up licence check against a stand-in of the licence server that always refuses.</summary>
public class SubscriptionTests
{
    [Fact]
    public async Task Start_up_status_stays_unlicensed_when_the_server_refuses()
    {
        var answers = new Queue<(int, string)>([
            (200, """{"status":{"licensed":false}}"""),
            (401, """{"error":"unauthenticated"}"""),
            (500, """{"message":"try later"}"""),
        ]);
        string? path = null;
        using var server = new LocalHttp((request, _) => { path = request.Url!.AbsolutePath; return answers.Dequeue(); });
        var service = new SubscriptionService { ApiBaseUrl = server.BaseUrl };

        var refused = await service.CheckStatusAsync();
        Assert.False(refused.Licensed);
        Assert.Null(refused.Error);
        Assert.Equal("/api/computer/status", path);

        Assert.Equal(new LicenseStatusResult(false, "token_expired"), await service.CheckStatusAsync());
        Assert.Equal(new LicenseStatusResult(false, "try later"), await service.CheckStatusAsync());
        Assert.False(service.IsSubscriptionLicensed);
    }

    [Fact]
    public void Heartbeat_block_is_offered_again_until_a_reply_confirms_it()
    {
        var block = new SendOnChangeBlock();
        block.BeginBody();
        Assert.True(block.Offer("usb:a"));
        block.BeginBody(); // that send failed: nothing was confirmed
        Assert.True(block.Offer("usb:a"));
        block.Delivered();
        block.BeginBody();
        Assert.False(block.Offer("usb:a"));
        Assert.True(block.Offer("usb:b"));
    }
}
