/*
 * Runs ffmpeg's DirectShow device listing and turns its stderr text into separate video and audio
 * device name lists. The process is placed in the ffmpeg job object, stderr is read while it runs,
 * and it is killed if it has not exited within 10 seconds. Any exception returns whatever lists
 * were built so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services.Video
{
    /// <summary>
    /// DirectShow 디바이스 목록 조회 유틸 — UI(VideoCapture/Produce)와 런타임(복구
    /// 설명 로깅)이 함께 사용하므로 VideoCaptureService에서 분리
    /// </summary>
    public static class DirectShowDeviceEnumerator
    {
        /// <summary>
        /// Captures the shortest quoted name followed by whitespace and a parenthesised type, so a
        /// line like "USB Camera" (video) yields name USB Camera and type video.
        /// </summary>
        private static readonly Regex DeviceRegex = new(
            "\"(.+?)\"\\s+\\((video|audio)\\)",
            RegexOptions.IgnoreCase);

        /// <summary>DirectShow 비디오/오디오 디바이스 목록을 조회한다 (실패 시 빈 목록)</summary>
        public static async Task<(List<string> videoDevices, List<string> audioDevices)> GetDevicesAsync()
        {
            var videoDevices = new List<string>();
            var audioDevices = new List<string>();

            string ffmpegPath = VideoBufferServiceBase.FindFfmpegPath();
            string args = "-list_devices true -f dshow -i dummy";

            try
            {
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffmpegPath,
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    }
                };

                process.Start();
                FfmpegJobObject.AssignProcess(process);
                // Reading starts before the wait, so stderr keeps draining while ffmpeg writes the
                // device list there.
                Task<string> stderrTask = process.StandardError.ReadToEndAsync();

                using var timeoutCts = new CancellationTokenSource(10000);
                try { await process.WaitForExitAsync(timeoutCts.Token); }
                catch (OperationCanceledException) { try { process.Kill(); } catch { } }
                // After a timeout kill this still completes with whatever text ffmpeg wrote before
                // it was stopped.
                string stderr = await stderrTask;

                // The exit code is never checked; only the captured stderr text decides the
                // result.
                foreach (Match m in DeviceRegex.Matches(stderr))
                {
                    string name = m.Groups[1].Value;
                    string type = m.Groups[2].Value;
                    if (type.Equals("video", StringComparison.OrdinalIgnoreCase))
                        videoDevices.Add(name);
                    else if (type.Equals("audio", StringComparison.OrdinalIgnoreCase))
                        audioDevices.Add(name);
                }
            }
            catch { /* 디바이스 목록 조회 실패 — 빈 목록으로 폴백 */ }

            return (videoDevices, audioDevices);
        }
    }
}
