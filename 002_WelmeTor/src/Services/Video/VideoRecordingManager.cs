using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelmeTor.Models;
using WelmeTor.Services.Display;

namespace WelmeTor.Services.Video
{
    public sealed class VideoRecordingManager : IDisposable
    {
        private const string StandDownStatusLabel = "Video";
        private const string StandDownStatusMessage = "Recording is stood down on this bay. It resumes when the stand-down ends.";

        private readonly List<IVideoBufferService> _activeServices = new();

        /// <summary>
        /// Guards <see cref="_activeServices"/> and <see cref="_unresolvedSources"/>.
        /// Held only for list operations, never across the blocking calls.
        /// </summary>
        private readonly object _servicesGate = new();

        /// <summary>
        /// Serializes set-mutating operations (start / stop / reconcile).
        /// The clip capture path (<see cref="CaptureVideo"/>) does NOT take
        /// this lock.
        /// </summary>
        private readonly SemaphoreSlim _reconcileLock = new(1, 1);

        /// <summary>
        /// Settings generation. Bumped by start / stop / settings changes
        /// under <see cref="_reconcileLock"/>; a reconcile pass aborts when
        /// it moves underneath it.
        /// </summary>
        private int _settingsEpoch;

        /// <summary>
        /// Candidate reason (see <c>CaptureNarrationRules</c>) for every
        /// enabled screen source that is not recording, keyed by source label.
        /// </summary>
        private readonly Dictionary<string, string> _unresolvedSources =
            new(StringComparer.OrdinalIgnoreCase);

        public bool IsRecording
        {
            get
            {
                lock (_servicesGate)
                {
                    return _activeServices.Any(s => s.IsRecording);
                }
            }
        }

        /// <summary>True when at least one recorder was constructed by Start.</summary>
        public bool HasActiveServices
        {
            get
            {
                lock (_servicesGate) { return _activeServices.Count > 0; }
            }
        }

        /// <summary>Configured screen sources that are NOT currently
        /// recording because their display could not be bound.</summary>
        public int UnresolvedSourceCount
        {
            get { lock (_servicesGate) { return _unresolvedSources.Count; } }
        }

        /// <summary>Record a configured screen source that is NOT recording
        /// this pass, with its candidate reason (see CaptureNarrationRules).</summary>
        private void MarkUnresolved(string label, int candidateCount)
        {
            lock (_servicesGate)
            {
                _unresolvedSources[label] =
                    CaptureNarrationRules.UnresolvedReason(candidateCount);
            }
        }

        /// <summary>Clear the unresolved reason for a source that IS recording
        /// this pass and reset its candidate-reason emit throttles.</summary>
        private void MarkResolved(string label)
        {
            lock (_servicesGate)
            {
                _unresolvedSources.Remove(label);
            }
            BayEventOutbox.ResetThrottle(UnresolvedThrottleKey(label, "display_not_connected"));
            BayEventOutbox.ResetThrottle(UnresolvedThrottleKey(label, "merged"));
        }

        /// <summary>The candidate-reason throttle key (reason nested, so the
        /// idle and unresolved emitters rate-limit independently) — one
        /// builder for the emit site and its reset site.</summary>
        private static string UnresolvedThrottleKey(string label, string reason) =>
            "source_not_recording:" + reason + ":" + label;

        /// <summary>The idle emitter's throttle key.</summary>
        private static string IdleThrottleKey(string label) =>
            "source_not_recording:idle:" + label;

        /// <summary>True while any active service has a capture in flight.</summary>
        public bool IsCaptureInFlight
        {
            get
            {
                lock (_servicesGate) { return _activeServices.Any(s => s.IsCaptureInFlight); }
            }
        }

        public event Action<RecordingStatus>? StatusChanged;

        private readonly SynchronizationContext? _syncContext;
        private DisplayChangeMonitor? _displayMonitor;
        private Action<DisplayTopologySnapshot>? _displayHandler;
        private volatile bool _disposed;

        public VideoRecordingManager()
        {
            _syncContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Binds this manager to the display-change monitor so screen sources
        /// can re-resolve their underlying source display after a topology
        /// change. Safe to call at most once.
        /// </summary>
        public void AttachDisplayMonitor(DisplayChangeMonitor monitor)
        {
            if (_displayMonitor is not null) return;
            _displayMonitor = monitor;
            _displayHandler = OnDisplayConfigurationChanged;
            monitor.DisplayConfigurationChanged += _displayHandler;
        }

        public void StartIfEnabled()
        {
            var settings = AppConfigurationService.GetSettings();
            if (settings.Video.Enabled)
            {
                Start(settings.Video);
            }
        }

        /// <summary>
        /// Wipes leftover folders under the app's temp folder left behind by a
        /// previous instance that didn't shut down cleanly (killed by Task
        /// Manager, crashed, etc.), keeping the last-shot and deferred-upload
        /// folders. Best-effort and synchronous.
        /// </summary>
        public static void CleanupOrphanedTempFolders()
        {
            try
            {
                var root = Path.Combine(Path.GetTempPath(), "WelmeTor");
                if (!Directory.Exists(root)) return;
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var name = Path.GetFileName(dir);
                    if (string.Equals(name, "lastshot", StringComparison.OrdinalIgnoreCase)) continue;
                    // Also preserve the deferred-upload queue — its entire
                    // purpose is outliving the shot process.
                    if (string.Equals(name, "deferred-uploads", StringComparison.OrdinalIgnoreCase)) continue;
                    try { Directory.Delete(dir, recursive: true); } catch { }
                }
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Stand-down path: destroy the capture resources and leave the
        /// Video badge at Disabled with the stand-down message.
        /// No-op when capture is already stopped.
        /// </summary>
        public void StopForStandDown()
        {
            if (!HasActiveServices)
            {
                return;
            }
            StopAndCleanup();
            OnStatusChanged(RecordingStatus.ForSource("Video", SourceStatusKind.Disabled, StandDownStatusMessage));
        }

        /// <summary>
        /// Reconnect path: restart capture from configuration. No-op when
        /// capture is already running.
        /// </summary>
        public void ResumeAfterStandDown()
        {
            if (HasActiveServices)
            {
                return;
            }
            OnStatusChanged(RecordingStatus.Global(GlobalStatusKind.RecordingStopped, "Recording resuming"));
            StartIfEnabled();
        }

        /// <summary>
        /// Whether the video configuration wants recording, judged from the
        /// Video toggle and the count of enabled Screens sources, RTSP
        /// cameras with a URL and USB cameras with a device name.
        /// </summary>
        public static bool ConfiguredToRecord(VideoOptions video) =>
            CaptureNarrationRules.NarratesStoodDown(video.Enabled, video.Screens.Sources.Count(s => s.Enabled)
                + video.RtspCameras.Sources.Count(s => s.Enabled && !string.IsNullOrEmpty(s.Url))
                + video.UsbCameras.Sources.Count(s => s.Enabled && !string.IsNullOrEmpty(s.UsbDeviceName)));

        public void Start(VideoOptions videoSettings)
        {
            // No recorder construction while stood down.
            if (RecordingStandDown.Held)
            {
                App.Log("Display", "start: recording is stood down - no recorder started");
                lock (_servicesGate)
                {
                    _unresolvedSources.Clear();
                }
                OnStatusChanged(RecordingStatus.ForSource("Video", SourceStatusKind.Disabled, StandDownStatusMessage));
                return;
            }

            // Hold the reconcile lock for the whole start sequence so a
            // display-change event arriving mid-startup can't see a
            // half-built _activeServices list and try to reconcile against it.
            _reconcileLock.Wait();
            try
            {
                // Settings-generation bump and unresolved clear travel as one unit.
                Interlocked.Increment(ref _settingsEpoch);
                lock (_servicesGate)
                {
                    _unresolvedSources.Clear();
                }

                var topology = DisplayIdentityService.GetCurrentTopology();
                var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (!videoSettings.Screens.Sources.Any(s => s.Enabled))
                {
                    App.Log("Display", $"start: no enabled screen source in this delivery (configured={videoSettings.Screens.Sources.Count})");
                }

                foreach (var src in videoSettings.Screens.Sources.Where(s => s.Enabled).OrderBy(s => s.Label, StringComparer.OrdinalIgnoreCase))
                {
                    var res = Resolve(src, topology);
                    var logical = res.Candidates.FirstOrDefault(c => !claimed.Contains(c.DeviceName));
                    if (logical is null)
                    {
                        // Distinct from ordinary 'not connected' (different
                        // operator meaning).
                        MarkUnresolved(src.Label, res.Candidates.Count);
                        if (res.Candidates.Count > 0)
                        {
                            App.Log("Display", $"[{src.Label}] start: merged — all candidates claimed by earlier sources");
                            OnStatusChanged(RecordingStatus.ForSource(src.Label, SourceStatusKind.DisplayMissing, "Merged with another source — update sources in the portal"));
                        }
                        else
                        {
                            App.Log("Display", $"[{src.Label}] start: display not connected " +
                                $"(deviceName={src.DeviceName}, stableIds=[{string.Join(",", src.MonitorStableIds)}])");
                            OnStatusChanged(RecordingStatus.ForSource(src.Label, SourceStatusKind.DisplayMissing, "Display not connected — will resume when reconnected"));
                        }
                        continue;
                    }
                    claimed.Add(logical.DeviceName);
                    MarkResolved(src.Label);
                    BackfillMonitorIds(src, logical);

                    App.Log("Display", $"[{src.Label}] start: bound rule={res.Rule} logical={logical.DeviceName} " +
                        $"output_idx={logical.OutputIndex} bounds={logical.Bounds} " +
                        $"monitors=[{string.Join(",", logical.Monitors.Select(m => m.StableId))}]");
                    if (res.Rule == DisplayMatchRule.FriendlyName)
                    {
                        // A friendly-name (like-for-like) match binds live but
                        // the saved identity is deliberately not adopted.
                        App.LogError("Display", $"[{src.Label}] friendly-name (like-for-like) match: saved=[{string.Join(",", src.MonitorStableIds)}] " +
                            $"— binding but NOT adopting identity; update the source in the portal");
                    }
                    StartScreenService(src, logical, videoSettings);
                }

                foreach (var cam in videoSettings.RtspCameras.Sources.Where(s => s.Enabled && !string.IsNullOrEmpty(s.Url)))
                {
                    var svc = new RtspBufferService
                    {
                        SourceLabel = cam.Label,
                        RtspUrl = cam.Url,
                        Username = cam.Username,
                        Password = cam.Password,
                        RecordAudio = cam.RecordAudio,
                        ShareByDefault = cam.ShareByDefault,
                        BufferDurationSeconds = videoSettings.BufferDurationSeconds,
                        SegmentDurationSeconds = videoSettings.SegmentDurationSeconds,
                        OutputResolution = cam.OutputResolution,
                        OutputQuality = cam.OutputQuality,
                        FrameRate = cam.FrameRate,
                        FrameTiming = cam.FrameTiming
                    };
                    svc.StreamError += msg => OnStreamErrorWithLabel(cam.Label, msg);
                    svc.StreamRecovered += () => OnStreamRecoveredWithLabel(cam.Label);
                    lock (_servicesGate) { _activeServices.Add(svc); }
                    svc.Start();
                    OnStatusChanged(RecordingStatus.ForSource(svc.Label, SourceStatusKind.Recording, "Recording..."));
                }

                foreach (var cam in videoSettings.UsbCameras.Sources.Where(s => s.Enabled && !string.IsNullOrEmpty(s.UsbDeviceName)))
                {
                    var svc = new UsbCameraBufferService
                    {
                        SourceLabel = cam.Label,
                        DeviceName = cam.UsbDeviceName!,
                        AudioDeviceName = cam.UsbAudioDeviceName,
                        RecordAudio = cam.RecordAudio,
                        ShareByDefault = cam.ShareByDefault,
                        BufferDurationSeconds = videoSettings.BufferDurationSeconds,
                        SegmentDurationSeconds = videoSettings.SegmentDurationSeconds,
                        OutputResolution = cam.OutputResolution,
                        OutputQuality = cam.OutputQuality,
                        FrameRate = cam.FrameRate
                    };
                    svc.StreamError += msg => OnStreamErrorWithLabel(cam.Label, msg);
                    svc.StreamRecovered += () => OnStreamRecoveredWithLabel(cam.Label);
                    lock (_servicesGate) { _activeServices.Add(svc); }
                    svc.Start();
                    OnStatusChanged(RecordingStatus.ForSource(svc.Label, SourceStatusKind.Recording, "Recording..."));
                }

                if (_activeServices.Count > 0)
                {
                    OnStatusChanged(RecordingStatus.Global(GlobalStatusKind.RecordingStarted, "Recording..."));
                }

                // Record the fingerprint of what we actually built, and
                // make sure the periodic verification timer is running if
                // this pass started at least one screen service.
                _lastReconciledTopologyKey = TopologyKey(topology);
                bool anyScreen;
                lock (_servicesGate)
                {
                    anyScreen = _activeServices.OfType<ScreenFfmpegBufferService>().Any();
                }
                if (anyScreen)
                {
                    _driftTimer ??= new Timer(OnDriftTick, null,
                        Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    _driftTimer.Change(DriftInterval, DriftInterval);
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged(RecordingStatus.ForSource("Video", SourceStatusKind.Error, $"Recording failed: {ex.Message}"));
                OnStatusChanged(RecordingStatus.Global(GlobalStatusKind.RecordingStopped, "Recording failed"));
            }
            finally
            {
                _reconcileLock.Release();
            }
        }

        /// <summary>
        /// Constructs + starts one screen recorder and registers it.
        /// Caller holds _reconcileLock.
        /// </summary>
        private void StartScreenService(ScreenSource src, LogicalDisplayInfo logical, VideoOptions videoSettings)
        {
            var svc = new ScreenFfmpegBufferService
            {
                SourceLabel = src.Label,
                DisplayDeviceName = src.DeviceName,
                ShareByDefault = src.ShareByDefault,
                BufferDurationSeconds = videoSettings.BufferDurationSeconds,
                SegmentDurationSeconds = videoSettings.SegmentDurationSeconds,
                FrameRate = src.FrameRate,
                OutputResolution = src.OutputResolution,
                OutputQuality = src.OutputQuality,
                ResolvedTopology = new DisplayTopologyBinding(
                    logical.OutputIndex,
                    logical.Bounds,
                    logical.DeviceName,
                    logical.Monitors.Select(m => m.StableId).ToList()),
                SavedIdentity = new SavedDisplayIdentity(
                    src.MonitorStableIds.ToList(),
                    src.DeviceName,
                    src.MonitorFriendlyName),
                TopologyIsSettling = () => _displayMonitor?.IsWithinSettleWindow() ?? false
            };
            svc.StreamError += msg => OnStreamErrorWithLabel(src.Label, msg);
            svc.StreamRecovered += () => OnStreamRecoveredWithLabel(src.Label);
            lock (_servicesGate) { _activeServices.Add(svc); }
            svc.Start();
            OnStatusChanged(RecordingStatus.ForSource(svc.Label, SourceStatusKind.Recording, "Recording..."));
        }

        public void StopAndCleanup()
        {
            _reconcileLock.Wait();
            try
            {
                Interlocked.Increment(ref _settingsEpoch);
                StopAllInternal();
            }
            finally
            {
                _reconcileLock.Release();
            }
        }

        /// <summary>
        /// Lock-free body shared by Stop / StopAndCleanup / ApplySettings /
        /// Dispose — the caller is responsible for taking
        /// <see cref="_reconcileLock"/> around the whole sequence.
        /// </summary>
        private void StopAllInternal()
        {
            _driftTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            List<IVideoBufferService> snapshot;
            lock (_servicesGate)
            {
                snapshot = _activeServices.ToList();
                _activeServices.Clear();
                _unresolvedSources.Clear();
            }
            foreach (var service in snapshot)
            {
                service.Dispose();
                OnStatusChanged(RecordingStatus.ForSource(service.Label, SourceStatusKind.Disabled, $"{service.Label} recording disabled"));
            }
            OnStatusChanged(RecordingStatus.Global(GlobalStatusKind.RecordingStopped, "Recording stopped"));
        }

        public void Stop()
        {
            _reconcileLock.Wait();
            try
            {
                Interlocked.Increment(ref _settingsEpoch);
                StopAllInternal();
            }
            finally
            {
                _reconcileLock.Release();
            }
        }

        public void Toggle()
        {
            if (HasActiveServices)
            {
                StopAndCleanup();
            }
            else
            {
                var settings = AppConfigurationService.GetSettings();
                Start(settings.Video);
            }
        }

        public void ApplySettings(VideoOptions videoSettings)
        {
            var wantsEnabled = videoSettings.Enabled;

            // A stood-down bay must never have capture STARTED; it may only
            // be stopped.
            if (RecordingStandDown.Held)
            {
                if (!wantsEnabled && HasActiveServices) StopAndCleanup();
                return;
            }

            if (wantsEnabled && !HasActiveServices)
            {
                Start(videoSettings);
                return;
            }
            if (!wantsEnabled && HasActiveServices)
            {
                StopAndCleanup();
                return;
            }
            if (wantsEnabled && HasActiveServices)
            {
                // Settings changed but capture is still required — tear the
                // old services down and rebuild against the fresh config so
                // toggles like RecordAudio, BufferDurationSeconds, and the
                // source list actually take effect instead of being ignored.
                _reconcileLock.Wait();
                try
                {
                    Interlocked.Increment(ref _settingsEpoch);
                    StopAllInternal();
                }
                finally
                {
                    _reconcileLock.Release();
                }
                Start(videoSettings);
                BayEventOutbox.Emit("capture.buffers_restarted",
                    context: new() { ["reason"] = "settings_applied" });
            }
        }

        public List<CaptureResult> CaptureVideo(DateTime? captureStartUtc = null, TimeSpan? captureDuration = null, string? shotId = null)
        {
            // Concurrent clip capture: dispatch CaptureVideoAsync on every
            // IsRecording source and collect per-source result tasks.
            var results = new List<CaptureResult>();
            var capturing = new List<IVideoBufferService>();
            var skipped = new List<IVideoBufferService>();
            List<IVideoBufferService> snapshot;
            lock (_servicesGate)
            {
                snapshot = _activeServices.ToList();
            }
            foreach (var service in snapshot)
            {
                if (service.IsRecording) capturing.Add(service);
                else skipped.Add(service);
            }
            // Assigned before the skip loop so the skip emissions carry it.
            var captureId = Guid.NewGuid().ToString("N")[..8];
            // A source with no live recorder is absent from the clip — every
            // shot taken that way narrates source_not_recording.
            foreach (var service in skipped)
            {
                var fields = new Dictionary<string, object?>
                {
                    ["source_label"] = service.Label,
                    ["source_type"] = SourceTypeOf(service),
                    ["capture_id"] = captureId
                };
                if (!string.IsNullOrEmpty(shotId)) fields["shot_id"] = shotId;
                BayEventOutbox.EmitThrottled("capture.source_not_recording",
                    IdleThrottleKey(service.Label), BayEventOutbox.StandingFaultWindow, fields);
            }

            // Configured screen sources the display resolver did not bind,
            // each with its candidate reason.
            List<KeyValuePair<string, string>> unresolved;
            lock (_servicesGate)
            {
                unresolved = _unresolvedSources.ToList();
            }
            foreach (var (label, reason) in unresolved)
            {
                var uFields = new Dictionary<string, object?>
                {
                    ["source_label"] = label,
                    ["source_type"] = "screen",
                    ["reason"] = reason,
                    ["capture_id"] = captureId
                };
                if (!string.IsNullOrEmpty(shotId)) uFields["shot_id"] = shotId;
                BayEventOutbox.EmitThrottled("capture.source_not_recording",
                    UnresolvedThrottleKey(label, reason),
                    BayEventOutbox.StandingFaultWindow, uFields);
            }

            // Badges flip to Capturing immediately for every source that is
            // recording.
            foreach (var service in capturing)
            {
                OnStatusChanged(RecordingStatus.ForSource(service.Label, SourceStatusKind.Capturing, "Capturing..."));
            }

            var alignSource = captureStartUtc.HasValue ? "explicit" : "last-N (manual)";
            var startLog = captureStartUtc?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) ?? "(null)";
            var durLog = captureDuration.HasValue
                ? captureDuration.Value.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture) + "s"
                : "(null)";
            var skipLog = skipped.Count > 0
                ? " skipped=[" + string.Join(", ", skipped.Select(s => s.Label)) + " (not recording)]"
                : string.Empty;
            App.Log("Clip", $"[{captureId}] manager dispatching to {capturing.Count} active source(s) " +
                $"captureStartUtc={startLog} alignSource={alignSource} " +
                $"captureDuration={durLog} nowUtc={DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}{skipLog}");

            foreach (var service in capturing)
            {
                var share = service switch
                {
                    RtspBufferService rtsp => rtsp.ShareByDefault,
                    UsbCameraBufferService usb => usb.ShareByDefault,
                    ScreenFfmpegBufferService screen => screen.ShareByDefault,
                    _ => true
                };
                var sourceType = SourceTypeOf(service);
                var binding = (service as ScreenFfmpegBufferService)?.ResolvedTopology;
                var task = service.CaptureVideoAsync(captureStartUtc, captureDuration, captureId);

                // Restore the badge once this source's capture lands.
                _ = task.ContinueWith(_ => PostStatus(RecordingStatus.ForSource(
                    service.Label,
                    service.IsRecording ? SourceStatusKind.Recording : SourceStatusKind.Disabled,
                    service.IsRecording ? "Recording..." : $"{service.Label} recording disabled")));
                results.Add(new CaptureResult(service.Label, task, share, sourceType, binding?.StableIds, binding?.LogicalDeviceName));
            }

            return results;
        }

        private static string SourceTypeOf(IVideoBufferService service) => service switch
        {
            RtspBufferService => "camera",
            UsbCameraBufferService => "camera",
            _ => "screen"
        };

        // ── Display topology binding & reconcile ──────────────────────────
        //
        // Service removal and display-binding mutations all run under
        // _reconcileLock, which StopAndCleanup, Start and this handler also
        // hold, so a reconcile pass can't race an initial Start build.

        private void OnDisplayConfigurationChanged(DisplayTopologySnapshot snapshot)
        {
            if (_disposed) return;

            _reconcileLock.Wait();
            try
            {
                if (_disposed) return;

                var epoch = Volatile.Read(ref _settingsEpoch);
                var videoSettings = AppConfigurationService.GetSettings().Video;
                if (!videoSettings.Enabled) return;
                if (RecordingStandDown.Held) return;

                var rawTop = snapshot.LogicalDisplays;

                var sources = videoSettings.Screens.Sources
                    .Where(s => s.Enabled)
                    .OrderBy(s => s.Label, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var activeScreens = _activeServices
                    .OfType<ScreenFfmpegBufferService>()
                    .ToList();

                var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                App.Log("Display", $"reconcile capturedUtc={snapshot.CapturedUtc:yyyy-MM-ddTHH:mm:ss.fffZ} " +
                    $"logical={rawTop.Count} desired={sources.Count} active={activeScreens.Count}");

                foreach (var src in sources)
                {
                    // Abort the whole pass when the settings generation moved.
                    if (Volatile.Read(ref _settingsEpoch) != epoch)
                    {
                        App.Log("Display", "reconcile aborted — settings epoch advanced");
                        return;
                    }
                    var resolution = Resolve(src, rawTop);
                    var candidates = resolution.Candidates;
                    var logical = candidates.FirstOrDefault(c => !claimed.Contains(c.DeviceName));
                    var mergeNote = candidates.Count > 1 || resolution.Rule == DisplayMatchRule.FriendlyName
                        ? "Display configuration changed — verify sources in the portal"
                        : null;

                    var existing = activeScreens.FirstOrDefault(s =>
                        string.Equals(s.SourceLabel, src.Label, StringComparison.OrdinalIgnoreCase));

                    if (logical is null)
                    {
                        // Source not present — tear its service down and
                        // record the reason.
                        MarkUnresolved(src.Label, candidates.Count);
                        if (existing is not null)
                        {
                            lock (_servicesGate) { _activeServices.Remove(existing); }
                            existing.Dispose();
                        }
                        if (candidates.Count > 0)
                        {
                            App.Log("Display", $"[{src.Label}] merged: all candidates claimed by earlier sources");
                            OnStatusChanged(RecordingStatus.ForSource(src.Label, SourceStatusKind.DisplayMissing, "Merged with another source — update sources in the portal"));
                        }
                        else
                        {
                            App.Log("Display", $"[{src.Label}] not connected (deviceName={src.DeviceName})");
                            OnStatusChanged(RecordingStatus.ForSource(src.Label, SourceStatusKind.DisplayMissing, "Display not connected — will resume when reconnected"));
                        }
                        continue;
                    }

                    claimed.Add(logical.DeviceName);
                    MarkResolved(src.Label);
                    BackfillMonitorIds(src, logical);
                    if (resolution.Rule == DisplayMatchRule.FriendlyName)
                    {
                        // A friendly-name match binds live but the saved
                        // identity is NOT re-pointed at the substitute.
                        App.LogError("Display", $"[{src.Label}] friendly-name (like-for-like) match: saved=[{string.Join(",", src.MonitorStableIds)}] " +
                            $"live=[{string.Join(",", logical.Monitors.Select(m => m.StableId))}] — binding but NOT adopting " +
                            $"identity; update the source in the portal");
                    }

                    var monitorIds = logical.Monitors.Select(m => m.StableId).ToList();

                    // Bind THIS pass's observation.
                    //   no service             -> create + start
                    //   changed target         -> stop, start
                    //   unchanged + running    -> rebind, no stop
                    //   unchanged + not running -> stop, start
                    var binding = new DisplayTopologyBinding(
                        logical.OutputIndex,
                        logical.Bounds,
                        logical.DeviceName,
                        monitorIds);

                    if (existing is null)
                    {
                        App.Log("Display", $"[{src.Label}] starting rule={resolution.Rule} logical={binding.LogicalDeviceName} " +
                            $"output_idx={binding.OutputIndex} bounds={binding.Bounds} " +
                            $"monitors=[{string.Join(",", monitorIds)}]" +
                            (candidates.Count > 1 ? $" candidates={candidates.Count}" : ""));
                        StartScreenService(src, logical, videoSettings);
                        if (mergeNote is not null)
                            OnStatusChanged(RecordingStatus.ForSource(src.Label, SourceStatusKind.Recovered, mergeNote));
                        continue;
                    }

                    if (binding.SameCaptureTarget(existing.ResolvedTopology))
                    {
                        if (existing.IsRecording)
                        {
                            // Unchanged target: just rebind in place, no
                            // ffmpeg restart. An empty live monitor set keeps
                            // the previously bound one.
                            var boundIds = existing.ResolvedTopology?.StableIds ?? Array.Empty<string>();
                            if (monitorIds.Count == 0 && boundIds.Count > 0)
                            {
                                binding = binding with
                                {
                                    StableIds = boundIds
                                };
                            }
                            else if (!IdSetsEqual(boundIds, monitorIds))
                            {
                                App.Log("Display", $"[{src.Label}] monitor set changed on unchanged target " +
                                    $"[{string.Join(",", boundIds)}] -> " +
                                    $"[{string.Join(",", monitorIds)}]");
                            }
                            existing.ResolvedTopology = binding;
                            if (mergeNote is not null)
                            {
                                OnStatusChanged(RecordingStatus.ForSource(src.Label, SourceStatusKind.Recovered, mergeNote));
                            }
                            continue;
                        }
                        // Bound but not recording — fall through to rebuild.
                        App.Log("Display", $"[{src.Label}] binding unchanged but service not recording — restarting ffmpeg");
                    }
                    else
                    {
                        App.Log("Display", $"[{src.Label}] topology changed — restarting ffmpeg rule={resolution.Rule} " +
                            $"output_idx={existing.ResolvedTopology?.OutputIndex}->{logical.OutputIndex} " +
                            $"bounds={existing.ResolvedTopology?.Bounds}->{logical.Bounds} " +
                            $"monitors=[{string.Join(",", monitorIds)}]");
                    }

                    // Restart path: dispose the old service and start a new one.
                    lock (_servicesGate) { _activeServices.Remove(existing); }
                    existing.Dispose();
                    StartScreenService(src, logical, videoSettings);
                    OnStatusChanged(RecordingStatus.ForSource(src.Label, SourceStatusKind.Recovered, mergeNote ?? "Display reconfigured"));
                    BayEventOutbox.Emit("capture.buffers_restarted",
                        context: new()
                        {
                            ["reason"] = "display_changed",
                            ["source_label"] = src.Label
                        });
                }

                _lastReconciledTopologyKey = TopologyKey(snapshot.LogicalDisplays);
            }
            catch (Exception ex)
            {
                App.Log("Display", $"reconcile failed: {ex.Message}");
            }
            finally
            {
                _reconcileLock.Release();
            }
        }

        private static DisplayResolution Resolve(ScreenSource src, IReadOnlyList<LogicalDisplayInfo> topology)
            => DisplaySourceResolver.Resolve(src.MonitorStableIds, src.DeviceName, src.MonitorFriendlyName, topology);

        // ── Topology change detection ──────────────────────────────────
        //
        // Two paths feed the same reconcile: (1) the event-driven
        // DisplayChangeMonitor, (2) the periodic verification poll below,
        // for changes that fire no OS event. Both serialize on
        // _reconcileLock inside reconcile.

        private Timer? _driftTimer;
        private string? _lastReconciledTopologyKey;

        private static readonly TimeSpan DriftInterval = TimeSpan.FromSeconds(60);

        private void OnDriftTick(object? state)
        {
            if (_disposed) return;
            try
            {
                var raw = Services.Display.DisplayIdentityService.GetCurrentTopology();
                var key = TopologyKey(raw);
                var last = Volatile.Read(ref _lastReconciledTopologyKey);
                if (last is null) return;    // no reconcile has run yet
                if (key == last) return;     // no drift

                App.Log("Display", $"periodic verification: topology drift detected (no OS event) — reconciling");

                var snapshot = new DisplayTopologySnapshot(raw, DateTime.UtcNow);
                // Same funnel as the event path: reconcile on the UI thread.
                if (_syncContext is not null)
                    _syncContext.Post(_ => OnDisplayConfigurationChanged(snapshot), null);
                else
                    OnDisplayConfigurationChanged(snapshot);
            }
            catch (Exception ex)
            {
                App.Log("Display", $"periodic verification failed: {ex.Message}");
            }
        }

        private static string TopologyKey(IReadOnlyList<LogicalDisplayInfo> topology)
            => string.Join(";", topology.Select(ld =>
                $"{ld.DeviceName}|{ld.OutputIndex}|{ld.Bounds}|{string.Join(",", ld.Monitors.Select(m => m.StableId))}"));

        private static bool IdSetsEqual(IReadOnlyList<string> a, IReadOnlyList<string> b)
            => a.Count == b.Count && new HashSet<string>(a, StringComparer.OrdinalIgnoreCase).SetEquals(b);

        /// <summary>
        /// Backfill empty MonitorStableIds / MonitorFriendlyName on
        /// screen sources from the live topology. Sources with
        /// already-populated ids are never silently rewritten.
        /// </summary>
        private static void BackfillMonitorIds(ScreenSource src, LogicalDisplayInfo logical)
        {
            var monitorStableIds = logical.Monitors
                .Select(m => m.StableId)
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            switch (MonitorIdBackfill.Decide(src.MonitorStableIds, monitorStableIds))
            {
                case BackfillAction.Fill:
                    // Sources whose ids were never saved: adopt the live set.
                    App.Log("Display", $"[{src.Label}] identity backfill (empty saved set): " +
                        $"[] -> [{string.Join(",", monitorStableIds)}]");
                    src.MonitorStableIds = monitorStableIds;
                    src.MonitorFriendlyName = DisplayIdentityService.ComposeFriendlyName(logical);
                    break;
                case BackfillAction.KeepIntersecting:
                    // The saved set stays as-is.
                    App.Log("Display", $"[{src.Label}] live monitor set [{string.Join(",", monitorStableIds)}] differs from saved identity " +
                        $"[{string.Join(",", src.MonitorStableIds)}] but intersects it — keeping the server-authored " +
                        $"identity (resolution follows intersection; mirror membership changes never rewrite identity)");
                    break;
                case BackfillAction.RejectDisjoint:
                    // Saved and live sets share nothing: refuse to adopt and
                    // report it.
                    App.LogError("Display", $"[{src.Label}] live monitor set [{string.Join(",", monitorStableIds)}] is DISJOINT " +
                        $"from saved identity [{string.Join(",", src.MonitorStableIds)}] — refusing to adopt; if this display was " +
                        $"physically replaced, update the source in the portal");
                    break;
            }
        }

        // -----------------------------------------------------------------
        // Stream event marshaling
        // -----------------------------------------------------------------
        //
        // Stream events arrive on producer threads; post them to the
        // captured SynchronizationContext. Without one (tests) they are
        // invoked directly.

        private void OnStreamErrorWithLabel(string label, string message)
        {
            PostStatus(new RecordingStatus(label, SourceStatusKind.Error, null, message, $"{label} Error", message));
        }

        private void OnStreamRecoveredWithLabel(string label)
        {
            // Healthy again: the next stall episode must narrate fresh.
            BayEventOutbox.ResetThrottle(IdleThrottleKey(label));
            PostStatus(RecordingStatus.ForSource(label, SourceStatusKind.Recovered, "Recording...", toastTitle: label, toastMessage: $"{label} stream reconnected"));
        }

        private void PostStatus(RecordingStatus status)
        {
            if (_syncContext is not null)
            {
                _syncContext.Post(_ => StatusChanged?.Invoke(status), null);
            }
            else
            {
                StatusChanged?.Invoke(status);
            }
        }

        // Direct invocation reserved for the same-thread bookkeeping paths
        // (Start, Stop, etc.) that are themselves called from the UI thread.
        private void OnStatusChanged(RecordingStatus status)
        {
            StatusChanged?.Invoke(status);
        }

        public void Dispose()
        {
            _disposed = true;
            if (_displayMonitor is not null && _displayHandler is not null)
            {
                _displayMonitor.DisplayConfigurationChanged -= _displayHandler;
                _displayMonitor = null;
                _displayHandler = null;
            }
            _reconcileLock.Wait();
            try
            {
                StopAllInternal();
            }
            finally
            {
                _reconcileLock.Release();
            }
            _reconcileLock.Dispose();
            _driftTimer?.Dispose();
            CleanupOrphanedTempFolders();
        }
    }
}
