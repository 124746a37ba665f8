/*
 * Tests the email and cloud-storage services: plain-text rendering of a game summary, the SMTP
 * connection test against a loopback server that writes SMTP reply lines by hand, the SSL and port
 * guard, and the factories that turn a dictionary of entered fields into a concrete provider. Each
 * test builds its own inputs, and no state is shared between them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelmeTor.Models;
using WelmeTor.Services.CloudStorage;
using WelmeTor.Services.Email;

namespace WelmeTor.Tests.ServiceFolders;

public class EmailCloudTests
{
    [Fact]
    public async Task Plain_text_email_carries_the_game_the_link_and_the_company()
    {
        var text = await EmailTemplateService.RenderPlainTextAsync(
            "Stroke Play", "Tuesday League", "Pebble Beach", "Ann, Bo", "Nice round",
            screenshotUrl: null, pageUrl: "https://example.test/p/1", companyName: "Bay Nine");

        Assert.Contains("Pebble Beach", text);
        Assert.Contains("Ann, Bo", text);
        Assert.Contains("https://example.test/p/1", text);
        Assert.Contains("Bay Nine", text);
    }

    [Fact]
    public async Task Smtp_connection_test_waits_for_a_reply_that_arrives_in_pieces()
    {
        // Port 0 lets the OS choose a free port. The provider reads it back from LocalEndpoint, so
        // parallel runs do not collide.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream);
            Task Say(string line) => stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\r\n")).AsTask();
            await Say("220 ready");
            await reader.ReadLineAsync();
            // The EHLO reply has several lines, and "250-" marks a continuation. The final "250 "
            // line only arrives after a 300 ms pause, so the provider must keep reading until that
            // last line rather than treat the first chunk as the whole reply.
            await Say("250-bay");
            await Task.Delay(300);
            await Say("250 AUTH LOGIN");
            // Each later client line gets the next canned reply in this order: two 334 prompts,
            // then 235, then the closing 221. The server task only ends once all four lines have
            // been read.
            foreach (var reply in new[] { "334 VXNlcm5hbWU6", "334 UGFzc3dvcmQ6", "235 ok", "221 bye" })
            {
                await reader.ReadLineAsync();
                await Say(reply);
            }
        });

        await new SmtpEmailProvider("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, "u", "p").TestConnectionAsync();
        // Awaiting the server task brings up any exception thrown by the fake server. The task
        // only completes if the provider sent every line the server waits for.
        await server;
        listener.Stop();
    }

    [Fact]
    public async Task Smtp_connection_test_refuses_ssl_on_port_465_that_sending_cannot_use()
    {
        // Nothing listens on port 465 here. The test accepts only an InvalidOperationException
        // whose message names the port.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new SmtpEmailProvider("127.0.0.1", 465, true, "u", "p").TestConnectionAsync());
        Assert.Contains("465", ex.Message);
    }

    [Fact]
    public void Provider_factories_build_the_provider_named_from_the_entered_fields()
    {
        Assert.IsType<Smtp2GoEmailProvider>(EmailProviderFactory.Create(EmailProvider.SMTP2GO, new() { ["ApiKey"] = "k" }));
        Assert.IsType<PostmarkEmailProvider>(EmailProviderFactory.Create(EmailProvider.Postmark, new() { ["ServerToken"] = "t" }));
        // Port "x" is not a number, yet the factory still returns an SmtpEmailProvider.
        Assert.IsType<SmtpEmailProvider>(EmailProviderFactory.Create(EmailProvider.SMTP, new() { ["Server"] = "localhost", ["Port"] = "x" }));

        var s3 = CloudStorageFactory.Create(CloudStorageProvider.AmazonS3, new()
        {
            ["BucketName"] = "bay-media", ["Region"] = "eu-west-1", ["AccessKeyId"] = "a", ["SecretAccessKey"] = "b",
        });
        // The URL uses the virtual-hosted form: the bucket, then s3.<region>.amazonaws.com, with
        // the blob key appended as given.
        Assert.Equal("https://bay-media.s3.eu-west-1.amazonaws.com/content/x.mp4", s3.GetBlobUrl("content/x.mp4"));
        Assert.IsType<AzureBlobStorageProvider>(CloudStorageFactory.Create(CloudStorageProvider.Azure, new()
        {
            ["ConnectionString"] = "DefaultEndpointsProtocol=https;AccountName=bay;AccountKey=YWJj;EndpointSuffix=core.windows.net",
        }));
    }
}
