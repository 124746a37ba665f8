using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using WelmeTor.UpdateService.Vendor;

namespace WelmeTor.UpdateService;

/// <summary>
/// Named-pipe server. The ACL grants read/write to Authenticated Users
/// so the non-elevated application can connect; the service never
/// trusts anything other than the fixed command vocabulary.
/// </summary>
internal static class PipeServer
{
    public const string PipeName = "WelmeTorUpdateService";

    /// <summary>Requests and replies are UTF-8 without a byte order mark.</summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static async Task RunAsync(UpdateEngine engine, VendorUpdateEngine vendor, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

                var server = NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 0, 0, security);

                await using (server)
                {
                    await server.WaitForConnectionAsync(ct);
                    await ServeAsync(server, command => Handle(engine, vendor, command), ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                ServiceLog.Write("pipe server error - " + ex.Message);
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Reads one request line, asks <paramref name="handle"/> for the reply and
    /// writes it back as one line. Reading and writing each get ten seconds, after
    /// which the pipe is drained with <see cref="NamedPipeServerStream.WaitForPipeDrain"/>
    /// and closed with <see cref="NamedPipeServerStream.Disconnect"/>.
    /// </summary>
    internal static async Task ServeAsync(NamedPipeServerStream server,
        Func<string?, string> handle, CancellationToken ct)
    {
        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        requestCts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var reader = new StreamReader(server, Utf8NoBom, false, 256, leaveOpen: true);
            await using var writer = new StreamWriter(server, Utf8NoBom, 256, leaveOpen: true) { AutoFlush = true };
            var request = await reader.ReadLineAsync(requestCts.Token);
            var reply = handle(request);
            using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            writeCts.CancelAfter(TimeSpan.FromSeconds(10));
            await writer.WriteLineAsync(reply.AsMemory(), writeCts.Token);
        }
        catch (IOException)
        {
            // A client that went away mid-exchange is unusable, not a service fault
            // to log per connection.
            return;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return;
        }
        // The reply has already been written and flushed to the client, so these calls
        // only let the pipe disconnect cleanly and must not turn a served command into
        // a listener fault.
        try
        {
            server.WaitForPipeDrain();
            server.Disconnect();
        }
        catch (IOException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    internal static string Handle(UpdateEngine engine, VendorUpdateEngine vendor, string? command)
    {
        var parts = (command ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var verb = parts.Length == 0 ? "" : parts[0].ToUpperInvariant();
        return verb switch
        {
            "VENDOR_UPDATE_STATUS" or
            "VENDOR_UPDATE_CHECK" or
            "VENDOR_UPDATE_STAGE" or
            "VENDOR_UPDATE_APPLY" or
            "VENDOR_LOCK_STATUS" or
            "VENDOR_LOCK_APPLY"
                => VendorUpdateVerbs.Handle(vendor, verb, parts),
            "PING" => "PONG",
            "STATUS" => engine.GetStatus(),
            "DOWNLOAD" => engine.RequestDownload(),
            "INSTALL" => engine.RequestInstall(),
            "SETSTAFFPIN" => StaffPinStore.Set(parts, StaffPinStore.Slot.Staff),
            "CLEARSTAFFPIN" => StaffPinStore.Clear(StaffPinStore.Slot.Staff),
            "SETADMINPIN" => StaffPinStore.Set(parts, StaffPinStore.Slot.Admin),
            "CLEARADMINPIN" => StaffPinStore.Clear(StaffPinStore.Slot.Admin),
            "SETMANAGEDPINS" => ManagedPinStore.Set(parts),
            "CLEARMANAGEDPINS" when parts.Length == 1 => ManagedPinStore.Clear(),
            "JALLELIA_AUTOSTART_STATUS" when parts.Length == 1 => JalleliaAutostartVerbs.Status(),
            "JALLELIA_AUTOSTART_REMOVE" when parts.Length == 1 => JalleliaAutostartVerbs.Remove(),
            "JALLELIA_AUTOSTART_RESTORE" when parts.Length == 1 => JalleliaAutostartVerbs.Restore(),
            "GSPRO_LICENSE_STATUS" when parts.Length == 1 => GsProLicenseVerbs.Status(),
            "GSPRO_LICENSE_SET" => GsProLicenseVerbs.Set(parts),
            _ => "ERROR unknown command"
        };
    }
}
