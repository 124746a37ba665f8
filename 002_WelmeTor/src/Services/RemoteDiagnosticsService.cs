using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelmeTor.Models;
using WelmeTor.Services.Network;
using WelmeTor.Services.Projector;
using WelmeTor.Services.Video;

namespace WelmeTor.Services;

/// <summary>
/// Acts on support controls that arrive in the heartbeat response - when support
/// raises verbose logging, or asks for a support capture. Both are delivered to the
/// bay as part of the heartbeat it already polls, so there is no second poller and
/// no new port to reach the machine through.
/// </summary>
public sealed class RemoteDiagnosticsService
{
    private readonly SubscriptionService _subscription;
    private readonly Func<AppConfiguration> _currentSettings;
    private readonly Func<PendingProcessCommand, Task<ProcessCommandOutcome>>? _processPerformer;
    private readonly Func<bool>? _isRecording;
    private readonly Func<bool, Task<string>>? _projectorConfigResolver;
    private string? _heldDiskCleanupId;

    /// <summary>
    /// How the portal's keys ride the heartbeat to the bay's GSPro settings. Null
    /// in hosts that have no window, which include the unit tests.
    /// </summary>
    public GsproLicenseService? GsproLicense { get; set; }

    /// <summary>
    /// What disk action a portal request is asking for, kept out of this service:
    /// the measuring, the report shape and the cleanup itself live in
    /// DiskCleanupRequestService and DiskCleanupService. Null in hosts with no video
    /// plant to clean.
    /// </summary>
    public Func<PendingDiskCleanup, Task<(Dictionary<string, object?>? Result, string? Error)>>? DiskCleanupPerformer { get; set; }

    private readonly RequestGate _captureGate = new();
    private readonly BatchGate _commandBatch = new();
    private readonly RequestGate _benchmarkGate = new();
    private readonly RequestGate _scanGate = new();
    private readonly RequestGate _probeGate = new();
    private readonly RequestGate _projectorConfigGate = new();
    private readonly RequestGate _diskCleanupGate = new();
    private readonly RequestGate _gsproLicenseGate = new();

    public RemoteDiagnosticsService(
        SubscriptionService subscription,
        Func<AppConfiguration> currentSettings,
        Func<PendingProcessCommand, Task<ProcessCommandOutcome>>? processPerformer = null,
        Func<bool>? isRecording = null,
        Func<bool, Task<string>>? projectorConfigResolver = null)
    {
        _subscription = subscription;
        _currentSettings = currentSettings;
        _processPerformer = processPerformer;
        _isRecording = isRecording;
        _projectorConfigResolver = projectorConfigResolver;
    }

    /// <summary>
    /// Fire-and-forget: a failed upload must not delay the next heartbeat, which is
    /// what notices renewals and space freeing up.
    /// </summary>
    public void OnHeartbeat(RemoteDiagnosticsPayload payload)
    {
        ApplyVerboseLogging(payload.VerboseLogging);
        HandleCapture(payload.Capture);
        HandleProcessCommands(payload.ProcessCommands, payload.ProcessCommand);
        HandleEncoderBenchmark(payload.EncoderBenchmark);
        HandleNetworkScan(payload.NetworkScan);
        HandleStreamProbe(payload.StreamProbe);
        HandleProjectorLocalConfig(payload.ProjectorLocalConfig);
        HandleDiskCleanup(payload.DiskCleanup);
        HandleGsproLicense(payload.GsproLicense);
    }

    private void HandleGsproLicense(PendingGsproLicense? request)
    {
        if (request is null)
        {
            return;
        }

        if (!_gsproLicenseGate.TryClaim(request.RequestId))
        {
            return;
        }

        _ = RunGsproLicenseAsync(request);
    }

    private async Task RunGsproLicenseAsync(PendingGsproLicense request)
    {
        var svc = new GsproLicenseRequestService(_subscription);
        try
        {
            try
            {
                await svc.AckAsync(request.RequestId);
            }
            catch (Exception ex)
            {
                App.Log("GsproLicense", "ack failed: " + ex.Message);
            }

            if (!string.Equals(request.Action.Trim(), "write", StringComparison.OrdinalIgnoreCase))
            {
                App.Log("GsproLicense", $"unsupported action '{request.Action}' (request {request.RequestId})");
                await svc.FailAsync(request.RequestId, "unsupported_action");
                return;
            }

            // Off Windows, or before the setup article resolves - one answer either
            // way, so the portal can say which and there is no third moving part to
            // disagree with the row it draws.
            var license = GsproLicense;
            var write = license is null
                ? new GsproLicenseServiceReply(false, null, null, "not_installed", "GSPro is not set up on this bay")
                : await license.SetAsync(request.Key, "portal request " + request.RequestId);

            var body = new Dictionary<string, object?>
            {
                ["action"] = "write",
                ["ok"] = write.Ok,
                ["error"] = write.Error,
                ["error_kind"] = write.ErrorKind,
                ["license"] = license?.Snapshot().Block,
            };

            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await svc.CompleteAsync(request.RequestId, body);
                    break;
                }
                catch (Exception ex)
                {
                    if (attempt >= CompleteRetryDelays.Length)
                    {
                        App.Log("GsproLicense",
                            $"complete not delivered for request {request.RequestId}; it stays open and re-runs on the next heartbeat: {ex.Message}");

                        // Let the next heartbeat run it again, so a request this
                        // machine finished but could not report is not left answered
                        // but never acted on.
                        _gsproLicenseGate.Forget(request.RequestId);
                        break;
                    }

                    var delay = CompleteRetryDelays[attempt];
                    App.Log("GsproLicense", $"complete failed, retrying in {delay.TotalSeconds:0}s: {ex.Message}");
                    await Task.Delay(delay);
                }
            }
        }
        catch (Exception ex)
        {
            App.Log("GsproLicense", "request failed: " + ex.Message);
            try
            {
                await svc.FailAsync(request.RequestId, ex.Message);
            }
            catch
            {
            }
        }
        finally
        {
            _gsproLicenseGate.Release();
        }
    }

    /// <summary>
    /// A stand-down overrides this like every other command here: it deletes, and it
    /// would otherwise run at the very moment the small drive is nearly full.
    /// </summary>
    private void HandleDiskCleanup(PendingDiskCleanup? request)
    {
        if (request is null)
        {
            return;
        }

        if (_diskCleanupGate.Handled(request.RequestId))
        {
            return;
        }

        if (StandDownMaintenanceRules.HoldsDiskCleanupRequest(
                request.Action, StandDownService.HoldsMaintenance))
        {
            // Acked while the marker stands, NOT claimed: claiming would enter
            // the request as the one attempt this bay will ever make, while
            // nothing has been deleted. Unclaimed, it keeps re-arriving with the
            // heartbeat, so it runs once the bay is back.
            if (_heldDiskCleanupId == request.RequestId)
            {
                return;
            }

            _heldDiskCleanupId = request.RequestId;
            App.LogAlways("DiskCleanup", $"clean request {request.RequestId} held: a stand-down is " +
                "standing on this bay, so nothing is deleted; it runs when the stand-down ends");
            _ = AckHeldDiskCleanupAsync(request.RequestId);
            return;
        }

        if (_heldDiskCleanupId == request.RequestId)
        {
            _heldDiskCleanupId = null;
            App.LogAlways("DiskCleanup",
                $"clean request {request.RequestId} no longer held by a stand-down; running it");
        }

        if (!_diskCleanupGate.TryClaim(request.RequestId))
        {
            return;
        }

        _ = RunDiskCleanupAsync(request);
    }

    private async Task AckHeldDiskCleanupAsync(string requestId)
    {
        try
        {
            await new DiskCleanupRequestService(_subscription).AckAsync(requestId);
        }
        catch (Exception ex)
        {
            App.Log("DiskCleanup", "ack of the held request failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Acknowledged, run, reported: the same cadence as a support capture, so the
    /// portal can tell a deletion pass that is working from one that has stopped
    /// talking. A performer that is missing, or a refusal the performer hands back,
    /// is reported as failed rather than silently dropped.
    /// </summary>
    private async Task RunDiskCleanupAsync(PendingDiskCleanup request)
    {
        var svc = new DiskCleanupRequestService(_subscription);
        try
        {
            try
            {
                await svc.AckAsync(request.RequestId);
            }
            catch (Exception ex)
            {
                App.Log("DiskCleanup", "ack failed: " + ex.Message);
            }

            var performer = DiskCleanupPerformer;
            if (performer is null)
            {
                // No performer on this host: refuse rather than leave the request
                // hanging.
                await svc.FailAsync(request.RequestId, "unsupported_action");
                return;
            }

            App.Log("DiskCleanup",
                $"{request.Action} requested (request {request.RequestId}" +
                $"{string.Concat(request.Targets.Select((t) => $", {t.Key} keep {t.RetainDays} d"))})");

            // Off the portal poll's thread, and on a thread pool one: this measures
            // and deletes across the recordings tree.
            var outcome = await Task.Run(() => performer(request));
            if (outcome.Result is null)
            {
                App.Log("DiskCleanup", $"request {request.RequestId} refused: {outcome.Error}");
                await svc.FailAsync(request.RequestId, outcome.Error ?? "unsupported_action");
                return;
            }

            await svc.CompleteAsync(request.RequestId, outcome.Result);
        }
        catch (Exception ex)
        {
            App.Log("DiskCleanup", "request failed: " + ex.Message);
            try
            {
                await svc.FailAsync(request.RequestId, ex.Message);
            }
            catch
            {
            }
        }
        finally
        {
            _diskCleanupGate.Release();
        }
    }

    /// <summary>
    /// A portal-pushed remote-URL override in the same gate shape as the other
    /// commands: one request at a time, acked before acting, one outcome reported,
    /// every failure reported too so the row the operator is watching can move on.
    /// </summary>
    private void HandleProjectorLocalConfig(PendingProjectorLocalConfig? request)
    {
        if (request is null)
        {
            return;
        }

        if (!_projectorConfigGate.TryClaim(request.RequestId))
        {
            return;
        }

        _ = RunProjectorLocalConfigAsync(request);
    }

    private async Task RunProjectorLocalConfigAsync(PendingProjectorLocalConfig request)
    {
        var svc = new ProjectorLocalConfigRequestService(_subscription);
        try
        {
            try
            {
                await svc.AckAsync(request.RequestId);
            }
            catch (Exception ex)
            {
                App.Log("ProjectorConfig", "ack failed: " + ex.Message);
            }

            var action = ProjectorLocalConfigRules.NormalizeAction(request.Action);
            if (!ProjectorLocalConfigRules.IsKnownAction(action))
            {
                App.Log("ProjectorConfig", $"unsupported action '{request.Action}' (request {request.RequestId})");
                await svc.FailAsync(request.RequestId, "unsupported_action");
                return;
            }

            var path = ProjectorControlService.LocalOverridePath;
            App.Log("ProjectorConfig", $"{action} of {path} requested (request {request.RequestId})");

            // Off the poll's thread, and on a thread pool one, like every other
            // remote control here: the file move is a handful of filesystem calls.
            var outcome = await Task.Run(() => ProjectorLocalConfigFile.Execute(action, request.ConfigJson, path));

            // Re-resolving now surfaces an overridden source in seconds instead of
            // waiting out the projector's probe cycle. The re-resolve runs whether
            // or not the outcome succeeded: a failure part-way can still have left
            // a valid override in place, and the operator should see that
            // immediately.
            var applied = false;
            var configSource = "web";
            if (_projectorConfigResolver is not null)
            {
                applied = outcome.Changed;
                configSource = await _projectorConfigResolver(outcome.Changed);
            }

            App.Log("ProjectorConfig",
                $"{action}: {(outcome.Ok ? "ok" : "failed (" + outcome.ErrorKind + ")")}, " +
                $"file {(outcome.Exists ? "present" : "absent")}" +
                $"{(outcome.ParseError is null ? "" : ", unreadable")}" +
                $"{(applied ? ", re-resolved" : "")}, config source {configSource}");

            await svc.CompleteAsync(request.RequestId, ProjectorLocalConfigRules.Body(
                action, outcome.Ok, outcome.Error, outcome.ErrorKind, path, outcome.Exists,
                outcome.Content, outcome.ParseError, applied, configSource, outcome.ModifiedAtUtc, outcome.SizeBytes));
        }
        catch (Exception ex)
        {
            App.Log("ProjectorConfig", "request failed: " + ex.Message);
            try
            {
                await svc.FailAsync(request.RequestId, ex.Message);
            }
            catch
            {
            }
        }
        finally
        {
            _projectorConfigGate.Release();
        }
    }

    /// <summary>A portal camera diagnostic in the same gate shape as the encoder one.</summary>
    private void HandleStreamProbe(PendingStreamProbe? request)
    {
        if (request is null)
        {
            return;
        }

        if (!_probeGate.TryClaim(request.RequestId))
        {
            return;
        }

        _ = RunStreamProbeAsync(request);
    }

    private async Task RunStreamProbeAsync(PendingStreamProbe request)
    {
        var svc = new StreamProbeRequestService(_subscription);
        try
        {
            try
            {
                await svc.AckAsync(request.RequestId);
            }
            catch (Exception ex)
            {
                App.Log("StreamProbe", "ack failed: " + ex.Message);
            }

            // Dispatch on the mode the portal names, and fail the rest loudly. An
            // unknown mode goes back as a failure so the portal can say the bay needs
            // an update instead of showing a green answer.
            switch (request.Mode.Trim().ToLowerInvariant())
            {
                case "stream":
                    if (!string.IsNullOrWhiteSpace(request.Url))
                    {
                        App.Log("StreamProbe", $"stream test requested for {request.Url} (request {request.RequestId})");
                        var result = await StreamProbe.ProbeAsync(
                            request.Url.Trim(), request.Username, request.Password, request.Snapshot,
                            (m) => App.Log("StreamProbe", m), CancellationToken.None);
                        await svc.CompleteAsync(request.RequestId, result.ToBody());
                    }
                    else
                    {
                        await svc.FailAsync(request.RequestId, "Mode 'stream' needs url, which the request did not carry.");
                    }
                    break;

                case "onvif":
                    // Discovery's own client against one named address, run from this
                    // bay. Whether the same request succeeded from the browser is the
                    // comparison, so this must take exactly what that client takes and
                    // no more clever route.
                    if (!string.IsNullOrWhiteSpace(request.Host))
                    {
                        App.Log("StreamProbe", $"onvif lookup requested for {request.Host}:{request.Port?.ToString() ?? "default"} (request {request.RequestId})");
                        var result = await OnvifProbe.ProbeAsync(
                            request.Host.Trim(), request.Port, request.Username, request.Password,
                            (m) => App.Log("StreamProbe", m), CancellationToken.None);
                        await svc.CompleteAsync(request.RequestId, result.ToBody());
                    }
                    else
                    {
                        await svc.FailAsync(request.RequestId, "Mode 'onvif' needs host, which the request did not carry.");
                    }
                    break;

                case "settings":
                    // Read what the camera currently holds, on this bay.
                    if (!string.IsNullOrWhiteSpace(request.Host))
                    {
                        App.Log("StreamProbe", $"settings check requested for {request.Host}:{request.Port?.ToString() ?? "default"} vendor {request.Vendor ?? "none"} (request {request.RequestId})");
                        var result = await CameraSettingsProbe.ProbeAsync(
                            request.Host.Trim(), request.Port, request.Username, request.Password,
                            request.Vendor, request.ReaderProfileJson,
                            (m) => App.Log("StreamProbe", m), CancellationToken.None);
                        await svc.CompleteAsync(request.RequestId, result);
                    }
                    else
                    {
                        await svc.FailAsync(request.RequestId, "Mode 'settings' needs host, which the request did not carry.");
                    }
                    break;

                case "raw_read":
                    // Work out the catalogue keys the portal missed, against the
                    // live camera. Same bay-or-nothing rule as settings above:
                    // the camera is on the customer's LAN.
                    if (!string.IsNullOrWhiteSpace(request.Host))
                    {
                        App.Log("StreamProbe", $"raw read requested for {request.Host}:{request.Port?.ToString() ?? "default"} (request {request.RequestId})");
                        var result = await CameraSettingsProbe.RawReadAsync(
                            request.Host.Trim(), request.Port, request.Username, request.Password,
                            request.ReadJson, request.ReaderProfileJson,
                            (m) => App.Log("StreamProbe", m), CancellationToken.None);
                        await svc.CompleteAsync(request.RequestId, result);
                    }
                    else
                    {
                        await svc.FailAsync(request.RequestId, "Mode 'raw_read' needs host, which the request did not carry.");
                    }
                    break;

                case "apply":
                    // PUT what the portal computed, on this bay, and play the parts
                    // back. The only mode in this service that changes a camera.
                    if (!string.IsNullOrWhiteSpace(request.Host))
                    {
                        App.Log("StreamProbe", $"apply requested for {request.Host}:{request.Port?.ToString() ?? "default"} (request {request.RequestId})");
                        var result = await CameraSettingsProbe.ApplyAsync(
                            request.Host.Trim(), request.Port, request.Username, request.Password,
                            request.ApplyJson,
                            (m) => App.Log("StreamProbe", m), CancellationToken.None);
                        await svc.CompleteAsync(request.RequestId, result);
                    }
                    else
                    {
                        await svc.FailAsync(request.RequestId, "Mode 'apply' needs host, which the request did not carry.");
                    }
                    break;
                default:
                    await svc.FailAsync(request.RequestId, "unsupported_mode");
                    break;
            }
        }
        catch (Exception ex)
        {
            App.Log("StreamProbe", "probe failed: " + ex.Message);
            try
            {
                await svc.FailAsync(request.RequestId, ex.Message);
            }
            catch
            {
            }
        }
        finally
        {
            _probeGate.Release();
        }
    }

    /// <summary>
    /// Scans whichever networks this bay really has, and nothing else: the subnets come
    /// from the machine's own adapter list, so the portal cannot name an address for
    /// this service to reach. Gated one at a time, like a capture, so a refresh click
    /// cannot start a second sweep while the first is still on the wire.
    /// </summary>
    private void HandleNetworkScan(PendingNetworkScan? request)
    {
        if (request is null)
        {
            return;
        }

        if (!_scanGate.TryClaim(request.RequestId))
        {
            return;
        }

        _ = RunNetworkScanAsync(request);
    }

    private async Task RunNetworkScanAsync(PendingNetworkScan request)
    {
        var svc = new NetworkScanRequestService(_subscription);
        try
        {
            try
            {
                await svc.AckAsync(request.RequestId);
            }
            catch (Exception ex)
            {
                App.Log("NetworkScan", "ack failed: " + ex.Message);
            }

            if (!request.Kinds.Any((k) => NetworkScanner.KnownKinds.Contains(k, StringComparer.OrdinalIgnoreCase)))
            {
                // Said explicitly rather than returned as an empty inventory: a scan
                // that found nothing because the bay cannot run any of the named
                // checks is indistinguishable from one that found nothing because
                // there is nothing there.
                var why = $"No supported kind in [{string.Join(", ", request.Kinds)}]; " +
                          $"this build scans for: {string.Join(", ", NetworkScanner.KnownKinds)}.";
                App.Log("NetworkScan", why);
                await svc.FailAsync(request.RequestId, why);
                return;
            }

            var result = await NetworkScanner.ScanAsync(
                NetworkInventory.ReadAdapters(),
                request.Kinds,
                request.RtspProbePaths,
                (m) => App.Log("NetworkScan", m),
                CancellationToken.None);

            App.Log("NetworkScan", $"complete (request {request.RequestId}): {result.Devices.Count} device(s) in {result.Ranges.Count} range(s)");
            await svc.CompleteAsync(request.RequestId, result.ToBody());
        }
        catch (Exception ex)
        {
            App.Log("NetworkScan", "scan failed: " + ex.Message);
            try
            {
                await svc.FailAsync(request.RequestId, ex.Message);
            }
            catch
            {
            }
        }
        finally
        {
            _scanGate.Release();
        }
    }

    /// <summary>
    /// On demand from the portal, scoped to this one request.
    /// </summary>
    private void HandleEncoderBenchmark(PendingEncoderBenchmark? request)
    {
        if (request is null)
        {
            return;
        }

        if (!_benchmarkGate.TryClaim(request.RequestId))
        {
            return;
        }

        _ = RunEncoderBenchmarkAsync(request.RequestId);
    }

    private async Task RunEncoderBenchmarkAsync(string requestId)
    {
        var svc = new EncoderBenchmarkRequestService(_subscription);
        try
        {
            try
            {
                await svc.AckAsync(requestId);
            }
            catch (Exception ex)
            {
                App.Log("EncoderBenchmark", "ack failed: " + ex.Message);
            }

            // Under load only when this bay is recording right now.
            var underLoad = _isRecording?.Invoke() ?? false;

            // Off the poll's thread: blocking here would delay the heartbeat the
            // same way an inline upload would.
            var result = await Task.Run(() => HardwareEncoderProbe.Rerun(underLoad));
            App.Log(
                "EncoderBenchmark",
                $"remote benchmark complete (request {requestId}, underLoad={underLoad}): " +
                string.Join(", ", result.Results.Select((r) => r.Available
                    ? $"{r.Encoder} {r.Fps:0.#}fps"
                    : r.Encoder + " unavailable")));

            await svc.CompleteAsync(requestId);
        }
        catch (Exception ex)
        {
            App.Log("EncoderBenchmark", "remote benchmark failed: " + ex.Message);
            try
            {
                await svc.FailAsync(requestId, ex.Message);
            }
            catch
            {
            }
        }
        finally
        {
            _benchmarkGate.Release();
        }
    }

    private static void ApplyVerboseLogging(RemoteVerboseLogging? verboseLogging)
    {
        LogFilter.ApplyRemote(verboseLogging?.Categories ?? Array.Empty<string>(), verboseLogging?.ExpiresAtUtc);
    }

    private void HandleCapture(PendingSupportCapture? capture)
    {
        if (capture is null)
        {
            return;
        }

        if (!_captureGate.TryClaim(capture.RequestId))
        {
            return;
        }

        _ = RunCaptureAsync(capture.RequestId, capture.Note);
    }

    private async Task RunCaptureAsync(string requestId, string? note)
    {
        var ticketService = new SupportTicketService(_subscription);
        SupportBundleResult? bundle = null;
        try
        {
            App.Log("SupportTicket", "remote capture requested (request " + requestId + ")");

            try
            {
                await ticketService.AckRequestAsync(requestId);
            }
            catch (Exception ex)
            {
                App.Log("SupportTicket", "ack failed for request " + requestId + ": " + ex.Message);
            }

            var settings = _currentSettings();
            var hardwareId = SubscriptionService.GetHardwareId();

            bundle = await Task.Run(() => SupportBundleBuilder.Build(settings, hardwareId));

            var file = new SupportTicketFileInput(bundle.ZipFilename, "application/zip", bundle.ZipPath);
            var result = await ticketService.SubmitAsync(
                string.IsNullOrWhiteSpace(note) ? null : note,
                new[] { file },
                requestId: requestId);

            if (result.Success)
            {
                App.Log("SupportTicket", "remote capture uploaded ticket " + result.TicketId + " for request " + requestId);
            }
            else
            {
                await ReportFailureAsync(ticketService, requestId, result.Error ?? "Upload failed.");
            }
        }
        catch (Exception ex)
        {
            App.LogError("SupportTicket", "remote capture failed for request " + requestId + ": " + ex.Message);
            await ReportFailureAsync(ticketService, requestId, ex.Message);
        }
        finally
        {
            if (bundle is not null)
            {
                SupportBundleBuilder.CleanupStagingDir(bundle.StagingDir);
            }

            _captureGate.Release();
        }
    }

    private static async Task ReportFailureAsync(SupportTicketService ticketService, string requestId, string reason)
    {
        try
        {
            await ticketService.FailRequestAsync(requestId, reason);
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", "failed to report failure for request " + requestId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The queue is drained in the order the server listed it, active command first,
    /// and the whole drain is in flight at once: the next heartbeat must not start a
    /// second loop that runs a command the first loop has not reached yet.
    /// </summary>
    private void HandleProcessCommands(IReadOnlyList<PendingProcessCommand> list, PendingProcessCommand? head)
    {
        if (_processPerformer is null || _commandBatch.InFlight)
        {
            return;
        }

        var batch = ProcessCommandQueue.Plan(list, head, _commandBatch.Handled);
        if (batch.Count == 0)
        {
            return;
        }

        _commandBatch.Claim(batch.Select((c) => c.RequestId));
        _ = RunProcessCommandsAsync(batch);
    }

    /// <summary>
    /// Each command is acked by itself: a failure reports that command and moves on,
    /// it does not abandon the ones behind it. Follow-up actions run once the whole
    /// drain has been reported.
    /// </summary>
    private async Task RunProcessCommandsAsync(IReadOnlyList<PendingProcessCommand> batch)
    {
        var svc = new ProcessControlService(_subscription);
        var afterReported = new List<Action>();
        try
        {
            if (batch.Count > 1)
            {
                App.Log("ProcessControl", $"{batch.Count} queued commands; running in order");
            }

            foreach (var command in batch)
            {
                try
                {
                    App.Log("ProcessControl", $"remote command {command.Action} {command.Target} (request {command.RequestId})");

                    string? ackStatus = null;
                    try
                    {
                        ackStatus = await svc.AckAsync(command.RequestId);
                    }
                    catch (Exception ex)
                    {
                        App.Log("ProcessControl", "ack failed for request " + command.RequestId + ": " + ex.Message);
                    }

                    // Skip quietly rather than report an outcome the server already
                    // resolved.
                    if (ProcessCommandQueue.SkipsAfterAck(ackStatus))
                    {
                        App.Log("ProcessControl", $"command {command.RequestId} is {ackStatus} on the server; skipped");
                        continue;
                    }

                    var outcome = await _processPerformer!(command);

                    if (outcome.Ok)
                    {
                        App.Log("ProcessControl", "command " + command.RequestId + " completed");
                        await svc.CompleteAsync(command.RequestId);
                    }
                    else
                    {
                        App.Log("ProcessControl", "command " + command.RequestId + " failed: " + outcome.Error);
                        await svc.FailAsync(command.RequestId, outcome.Error);
                    }

                    if (outcome.AfterReported is not null)
                    {
                        afterReported.Add(outcome.AfterReported);
                    }
                }
                catch (Exception ex)
                {
                    App.LogError("ProcessControl", "remote command failed for request " + command.RequestId + ": " + ex.Message);
                    try
                    {
                        await svc.FailAsync(command.RequestId, ex.Message);
                    }
                    catch (Exception reportEx)
                    {
                        App.Log("ProcessControl", "failed to report failure for request " + command.RequestId + ": " + reportEx.Message);
                    }
                }
            }
        }
        finally
        {
            _commandBatch.Release();
        }

        foreach (var action in afterReported)
        {
            action();
        }
    }

    private static readonly TimeSpan[] CompleteRetryDelays =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Single-flight, with a memory of the one already handled. The heartbeat repeats,
    /// and a second poll landing inside a capture's upload must not start a second one
    /// for the same request.
    /// </summary>
    private sealed class RequestGate
    {
        private string? _lastHandledId;
        private bool _inFlight;

        public bool TryClaim(string requestId)
        {
            if (requestId == _lastHandledId || _inFlight)
            {
                return false;
            }

            _lastHandledId = requestId;
            _inFlight = true;
            return true;
        }

        public void Release() => _inFlight = false;

        public bool Handled(string requestId) => requestId == _lastHandledId;
        
        public void Forget(string requestId)
        {
            if (_lastHandledId == requestId)
            {
                _lastHandledId = null;
            }
        }
    }

    /// <summary>
    /// The batch counterpart of <see cref="RequestGate"/>, for the queue drain. A drain can
    /// hold more than one command, and a single remembered id would let the second claim
    /// forget the first - so this keeps a bounded set of everything this process has
    /// accepted, while <see cref="InFlight"/> keeps two drains from overlapping.
    /// </summary>
    private sealed class BatchGate
    {
        private const int Remembered = 64;

        private readonly Queue<string> _order = new();
        private readonly HashSet<string> _handled = new(StringComparer.Ordinal);

        public bool InFlight { get; private set; }

        public bool Handled(string requestId) => _handled.Contains(requestId);

        public void Claim(IEnumerable<string> requestIds)
        {
            foreach (var requestId in requestIds)
            {
                if (!_handled.Add(requestId))
                {
                    continue;
                }

                _order.Enqueue(requestId);
                if (_order.Count > Remembered)
                {
                    _handled.Remove(_order.Dequeue());
                }
            }

            InFlight = true;
        }

        public void Release() => InFlight = false;
    }
}
