/*
 * Sends mail with System.Net.Mail's SmtpClient using the stored server, port, SSL flag and
 * credentials. It tests those same settings by speaking SMTP by hand over a TcpClient: greeting,
 * EHLO, an optional STARTTLS with a second EHLO, AUTH LOGIN and QUIT. The test fails on the first
 * reply whose code does not match. The read and write helpers share the stream variable, so
 * replacing it with the TLS stream sends all later traffic over TLS.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Net.Mail;
using System.Net.Security;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace WelmeTor.Services.Email;

public class SmtpEmailProvider : IEmailProvider
{
    private readonly string _server;
    private readonly int _port;
    private readonly bool _useSsl;
    private readonly string _username;
    private readonly string _password;

    public SmtpEmailProvider(string server, int port, bool useSsl, string username, string password)
    {
        _server = server;
        _port = port;
        _useSsl = useSsl;
        _username = username;
        _password = password;
    }

    public async Task SendEmailAsync(
        string fromAddress,
        string displayName,
        List<string> recipients,
        string subject,
        string htmlBody,
        string plainTextBody,
        List<EmailAttachment>? inlineImages = null)
    {
        using var message = new MailMessage
        {
            From = string.IsNullOrWhiteSpace(displayName) 
                ? new MailAddress(fromAddress) 
                : new MailAddress(fromAddress, displayName),
            Subject = subject
        };

        // MailAddressCollection.Add parses each string and throws FormatException on a malformed
        // address.
        foreach (var recipient in recipients)
        {
            message.To.Add(recipient);
        }

        var plainView = AlternateView.CreateAlternateViewFromString(plainTextBody, null, "text/plain");
        var htmlView = AlternateView.CreateAlternateViewFromString(htmlBody, null, "text/html");

        if (inlineImages != null)
        {
            foreach (var img in inlineImages)
            {
                // Each MemoryStream belongs to its LinkedResource and is released when the message
                // disposes its views and their resources.
                var ms = new MemoryStream(img.Data);
                var linkedResource = new LinkedResource(ms, img.ContentType)
                {
                    ContentId = img.ContentId
                };
                htmlView.LinkedResources.Add(linkedResource);
            }
        }

        // In multipart/alternative the last part is the preferred one, so the plain view goes
        // first and the HTML view last.
        message.AlternateViews.Add(plainView);
        message.AlternateViews.Add(htmlView);

        using var smtp = new SmtpClient(_server, _port)
        {
            EnableSsl = _useSsl,
            Credentials = new NetworkCredential(_username, _password)
        };

        await smtp.SendMailAsync(message);
    }

    public async Task TestConnectionAsync()
    {
        // SendEmailAsync's SmtpClient can't do implicit TLS, so this test must not pass for it.
        if (_useSsl && _port == 465) throw new InvalidOperationException("Port 465 with SSL needs implicit TLS, which sending does not support; use port 587 with SSL (STARTTLS).");

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(_server, _port);

        Stream stream = tcp.GetStream();
        SslStream? sslStream = null;

        try
        {
            // Port 465 with SSL would be implicit TLS, where the handshake comes before the
            // greeting; it is refused above. Any other port with SSL uses STARTTLS.
            bool implicitSsl = _useSsl && _port == 465;

            if (implicitSsl)
            {
                sslStream = new SslStream(stream, true);
                await sslStream.AuthenticateAsClientAsync(_server);
                stream = sslStream;
            }

            // Wait for 220 greeting
            var greeting = await ReadResponseAsync();
            if (!greeting.StartsWith("220")) throw new InvalidOperationException("Server did not send greeting: " + greeting.Trim());

            // EHLO
            await WriteCommandAsync("EHLO " + Environment.MachineName, "250");

            // STARTTLS if explicitly requested and not already implicit SSL
            if (_useSsl && !implicitSsl)
            {
                await WriteCommandAsync("STARTTLS", "220");
                // After the 220 reply to STARTTLS, the TLS handshake runs over the same network
                // stream. Passing true for leaveInnerStreamOpen means disposing the SslStream
                // leaves that stream to the TcpClient's using.
                sslStream = new SslStream(tcp.GetStream(), true);
                await sslStream.AuthenticateAsClientAsync(_server);
                stream = sslStream;

                // EHLO is repeated because the server drops what it knew from before TLS and
                // advertises its extensions again over the secured channel.
                await WriteCommandAsync("EHLO " + Environment.MachineName, "250");
            }

            // AUTH LOGIN
            await WriteCommandAsync("AUTH LOGIN", "334");
            // Username and password are each sent as base64 of their UTF-8 bytes. A 334 reply
            // prompts for the next value, and 235 confirms authentication.
            await WriteCommandAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(_username)), "334");
            await WriteCommandAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(_password)), "235");

            await WriteCommandAsync("QUIT", "221");
        }
        finally
        {
            sslStream?.Dispose();
        }

        async Task<string> ReadResponseAsync()
        {
            var buffer = new byte[4096];
            var sb = new StringBuilder();

            do
            {
                var read = await stream.ReadAsync(buffer);
                // A zero-byte read means the server closed the connection. The partial text is
                // returned and then fails the caller's code check.
                if (read == 0) break;
                sb.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            while (!IsCompleteReply(sb.ToString()));

            return sb.ToString();
        }

        async Task WriteCommandAsync(string command, string expectedCodePrefix)
        {
            var bytes = Encoding.UTF8.GetBytes(command + "\r\n");
            await stream.WriteAsync(bytes);

            var response = await ReadResponseAsync();
            // Only the start of the reply is checked; for example, a "535" reply to the password
            // fails against "235".
            if (!response.StartsWith(expectedCodePrefix))
            {
                throw new InvalidOperationException("SMTP error: " + response.Trim());
            }
        }
    }

    private static bool IsCompleteReply(string text)
    {
        // A reply is complete once it ends in a newline and its last line is not a continuation.
        // "250-host\r\n" ends on "250-host", which has '-' at index 3, so more is read.
        // "250-host\r\n250 OK\r\n" ends on "250 OK", so it is complete. Lines under four
        // characters count as complete.
        if (!text.EndsWith("\n")) return false;
        var lines = text.TrimEnd('\r', '\n').Split('\n');
        var last = lines[lines.Length - 1].TrimEnd('\r');
        return last.Length < 4 || last[3] != '-';
    }
}
