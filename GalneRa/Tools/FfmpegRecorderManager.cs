using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRa.Tools
{
    /// <summary>
    /// One ffmpeg process per camera index, copying the stream into files of segmentMinutes under
    /// &lt;outputRoot&gt;/&lt;deviceId&gt;/&lt;yyyyMMdd_HHmmss&gt;.mp4. A stream is stopped by sending ffmpeg "q",
    /// so the last file is closed whole.
    /// </summary>
    public class FfmpegRecorderManager : IDisposable
    {
        private readonly string _ffmpegPath;
        private readonly string _outputRoot;
        private readonly int _segmentMinutes;
        private readonly ConcurrentDictionary<int, Process> _processes = new ConcurrentDictionary<int, Process>();

        public FfmpegRecorderManager(string ffmpegPath, string outputRoot, int segmentMinutes)
        {
            _ffmpegPath = ffmpegPath;
            _outputRoot = outputRoot;
            _segmentMinutes = segmentMinutes;
        }

        /// <summary>
        /// Replaces any stream already running for the index. A missing ffmpeg throws here.
        /// </summary>
        public async Task StartStreamAsync(int index, string url, string outputRoot, string deviceId, string hwaccel)
        {
            // Stopping first means an index never has two ffmpeg processes.
            await StopStreamAsync(index).ConfigureAwait(false);

            // An empty outputRoot falls back to the one given to the constructor.
            var folder = Path.Combine(string.IsNullOrEmpty(outputRoot) ? _outputRoot : outputRoot, deviceId);
            Directory.CreateDirectory(folder);

            var psi = new ProcessStartInfo(_ffmpegPath)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true
            };
            foreach (var arg in new[] { "-hide_banner", "-nostats", "-loglevel", "error", "-hwaccel", hwaccel })
                psi.ArgumentList.Add(arg);
            // Only RTSP sources get TCP transport. This is an input option, so it has to come
            // before -i.
            if (url.StartsWith("rtsp"))
            {
                psi.ArgumentList.Add("-rtsp_transport");
                psi.ArgumentList.Add("tcp");
            }
            // Video is stored as received and audio becomes AAC. -segment_time is in seconds, so
            // 10 minutes gives 600. -strftime names each file by its start time, e.g.
            // 20261214_090000.mp4.
            foreach (var arg in new[] { "-i", url, "-c:v", "copy", "-c:a", "aac", "-f", "segment",
                "-segment_time", (_segmentMinutes * 60).ToString(), "-reset_timestamps", "1", "-strftime", "1",
                Path.Combine(folder, "%Y%m%d_%H%M%S.mp4") })
                psi.ArgumentList.Add(arg);

            _processes[index] = Process.Start(psi);
        }

        public async Task StopStreamAsync(int index)
        {
            // Removing first makes a second stop for the same index return at once.
            if (!_processes.TryRemove(index, out var process)) return;
            using (process)
            {
                if (process.HasExited) return;
                await process.StandardInput.WriteAsync("q").ConfigureAwait(false);
                await process.StandardInput.FlushAsync().ConfigureAwait(false);
                // ffmpeg gets ten seconds to close the last file; after that it is killed, and
                // that file may not be whole.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    process.Kill();
                }
            }
        }

        public void Dispose()
        {
            // Keys is a snapshot, so the stops removing entries do not disturb the loop.
            foreach (var index in _processes.Keys)
            {
                // Stops run one after another, so four streams that ignore "q" block Dispose for
                // about 40 s.
                StopStreamAsync(index).GetAwaiter().GetResult();
            }
        }
    }
}
