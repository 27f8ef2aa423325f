using LibVLCSharp.Shared;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRa.Tools
{
    /// <summary>
    /// Records one camera through LibVLC's stream output into &lt;path&gt;/&lt;deviceId&gt;/, a new
    /// file every recordingTimes minutes. Stopping closes the file, so it is whole.
    /// </summary>
    public class Recorder
    {
        private readonly LibVLC _libVLC;
        private readonly string _mrl;
        private readonly string _folder;
        private readonly TimeSpan _segment;
        private readonly object _lock = new object();
        private MediaPlayer _player;
        private Media _media;
        private Timer _timer;

        public Recorder(LibVLC libVLC, string mrl, string deviceId, int recordingTimes, string path)
        {
            _libVLC = libVLC;
            _mrl = mrl;
            _folder = Path.Combine(path, deviceId);
            _segment = TimeSpan.FromMinutes(recordingTimes);
        }

        public void Start()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_folder);
                _player = new MediaPlayer(_libVLC);
                StartFile();
                _timer = new Timer(_ => NextFile(), null, _segment, _segment);
            }
        }

        private void NextFile()
        {
            lock (_lock)
            {
                if (_player == null) return;
                _player.Stop();
                StartFile();
            }
        }

        private void StartFile()
        {
            var file = Path.Combine(_folder, DateTime.Now.ToString(RecordingPathHelper.FileNameFormat) + ".mp4");
            var previous = _media;
            _media = new Media(_libVLC, _mrl, FromType.FromLocation);
            _media.AddOption($":sout=#std{{access=file,mux=mp4,dst={file}}}");
            _player.Play(_media);
            previous?.Dispose();
        }

        /// <summary>
        /// Stops on the calling thread, so the file is whole when this returns, awaited or not:
        /// the live page stops its recorders without awaiting them as the program closes.
        /// </summary>
        public Task StopAsync()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                if (_player != null)
                {
                    _player.Stop();
                    _player.Dispose();
                    _media.Dispose();
                    _player = null;
                }
            }
            return Task.CompletedTask;
        }
    }
}
