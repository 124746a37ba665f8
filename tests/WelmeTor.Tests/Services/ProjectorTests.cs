using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Projector;

namespace WelmeTor.Tests.Services;

public class ProjectorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wt-projector-").FullName;
    private string ConfigPath => Path.Combine(_dir, "projector.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A PJLink projector on this machine: greets open, answers power queries and records commands.</summary>
    private static async Task<List<string>> ServePjLinkAsync(TcpListener listener, string power, int connections)
    {
        var received = new List<string>();
        for (var i = 0; i < connections; i++)
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("PJLINK 0\r"));
            var buffer = new byte[64];
            var line = new StringBuilder();
            while (!line.ToString().EndsWith('\r'))
                line.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
            var command = line.ToString().TrimEnd('\r');
            received.Add(command);
            var reply = command == "%1POWR ?" ? "%1POWR=" + power : command[..6] + "=OK";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\r"));
        }
        return received;
    }

    [Fact]
    public async Task Portal_written_projector_json_drives_a_pjlink_projector_on_this_machine()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = ServePjLinkAsync(listener, "1", 2);

        var outcome = ProjectorLocalConfigFile.Execute(ProjectorLocalConfigRules.Write,
            $$"""{"enabled": true, "protocol": "pjlink", "host": "127.0.0.1", "port": {{port}}}""", ConfigPath);
        Assert.True(outcome.Ok);
        Assert.True(outcome.Changed);

        var options = JsonSerializer.Deserialize<ProjectorOptions>(File.ReadAllText(ConfigPath), ProjectorLocalConfigRules.ReadOptions)!;
        var driver = new PjLinkProjectorDriver(options.Host, options.Port, options.Password!);
        var power = await driver.QueryPowerAsync();
        await driver.ExecuteActionAsync("power_off");

        Assert.Equal(ProjectorPowerState.On, power.State);
        Assert.Equal(new[] { "%1POWR ?", "%1POWR 0" }, await server);
        listener.Stop();
    }

    [Fact]
    public void Local_config_refuses_bad_json_and_reports_deletes()
    {
        File.WriteAllText(ConfigPath, """{"host": "projector.local"}""");

        var bad = ProjectorLocalConfigFile.Execute(ProjectorLocalConfigRules.Write, "{not json", ConfigPath);
        Assert.False(bad.Ok);
        Assert.Equal("invalid_config", bad.ErrorKind);
        Assert.False(bad.Changed);
        Assert.Contains("projector.local", bad.Content);

        var missing = ProjectorLocalConfigFile.Execute(ProjectorLocalConfigRules.Write, null, ConfigPath);
        Assert.Equal("missing_config", missing.ErrorKind);

        var deleted = ProjectorLocalConfigFile.Execute(ProjectorLocalConfigRules.Delete, null, ConfigPath);
        Assert.True(deleted.Ok);
        Assert.False(deleted.Exists);
        Assert.True(deleted.Changed);

        Assert.Equal("write", ProjectorLocalConfigRules.NormalizeAction(" Write "));
        Assert.False(ProjectorLocalConfigRules.IsKnownAction("rename"));
    }

    private static readonly DateTime Now = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    private static ProjectorLocalWindow Window(string mode, bool? yields = null, int? bookingId = null) =>
        new("w1", true, mode, yields, Now.AddHours(1), Now.AddMinutes(-5), bookingId, null, null);

    private static ProjectorDesiredInfo Answer(string source, string? actionId, DateTime? since) =>
        new(ProjectorAnswerPower.Off, source, since, null, actionId, null, [], Now.AddMinutes(10));

    [Fact]
    public void Local_window_stands_until_recorded_replaced_expired_or_a_booking_takes_over()
    {
        Assert.Equal(LocalWindowVerdict.Stands, ProjectorLocalWindowRules.Judge(Window("set_time", false), null, Now, 7));
        Assert.Equal(LocalWindowVerdict.Expired, ProjectorLocalWindowRules.Judge(Window("set_time"), null, Now.AddHours(1), null));
        Assert.Equal(LocalWindowVerdict.Expired, ProjectorLocalWindowRules.Judge(Window("set_time", true), null, Now, 7));
        Assert.Equal(LocalWindowVerdict.Expired, ProjectorLocalWindowRules.Judge(Window("next_booking", bookingId: 3), null, Now, 4));
        Assert.Equal(LocalWindowVerdict.Stands, ProjectorLocalWindowRules.Judge(Window("next_booking", bookingId: 3), null, Now, 3));
        Assert.Equal(LocalWindowVerdict.Recorded,
            ProjectorLocalWindowRules.Judge(Window("set_time"), Answer("manual", "w1", Now), Now, null));
        Assert.Equal(LocalWindowVerdict.Replaced,
            ProjectorLocalWindowRules.Judge(Window("set_time"), Answer("manual", "portal-9", Now.AddMinutes(-1)), Now, null));
        Assert.Equal(LocalWindowVerdict.Stands,
            ProjectorLocalWindowRules.Judge(Window("set_time"), Answer("manual", "older", Now.AddMinutes(-30)), Now, null));

        var asked = ProjectorLocalWindowRules.AsAnswer(Window("set_time"));
        Assert.True(asked.Asked);
        Assert.Equal(ProjectorAnswerPower.On, asked.Power);
    }

    [Fact]
    public void Only_the_tab_and_the_portal_are_one_off_commands()
    {
        Assert.False(ProjectorCommandReasons.IsAutomation(ProjectorCommandOrigin.ManualTab));
        Assert.False(ProjectorCommandReasons.IsAutomation(ProjectorCommandOrigin.Portal));
        Assert.True(ProjectorCommandReasons.IsAutomation(ProjectorCommandOrigin.StaffUnlock));
        Assert.Equal("booking_end", ProjectorCommandReasons.For(ProjectorCommandOrigin.Automation, ProjectorPowerState.Off));
    }
}
