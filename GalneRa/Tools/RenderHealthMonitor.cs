using System;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using LibVLCSharp.WPF;

namespace GalneRa.Tools
{
    /// <summary>
    /// 渲染健康监控器
    /// 通过反射监听 VLC 内部渲染
    /// </summary>
    public class RenderHealthMonitor : IDisposable
    {
        private VideoView _videoView;
        private D3DImage _d3dImage;
        private int _timeoutSeconds;
        private DateTime _lastRenderTime;
        private bool _isMonitoring = false;

        public event Action<string> RenderStatusChanged;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="videoView">视频窗口引用</param>
        /// <param name="timeoutSeconds">渲染超时时间（默认 5 秒）</param>
        public RenderHealthMonitor(VideoView videoView, int timeoutSeconds = 5)
        {
            _videoView = videoView ?? throw new ArgumentNullException(nameof(videoView));
            _timeoutSeconds = timeoutSeconds;
            _lastRenderTime = DateTime.Now;

            _videoView.Loaded += VideoView_Loaded;
            _videoView.IsVisibleChanged += VideoView_IsVisibleChanged;

            // 尝试立即绑定（如果控件已可见）
            TryBindD3DImage();
        }

        private void VideoView_Loaded(object sender, RoutedEventArgs e)
        {
            TryBindD3DImage();
        }

        private void VideoView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TryBindD3DImage();
        }

        private void TryBindD3DImage()
        {
            // This guard keeps the handlers from being attached twice when Loaded and
            // IsVisibleChanged both fire.
            if (_isMonitoring) return;
            if (!_videoView.IsVisible) return;
            
            // 反射获取 VideoView 内部 D3DImage（字段名 _d3DImage）
            var field = typeof(VideoView).GetField("_d3DImage", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the private field is missing or still null, nothing is bound and the bind is
            // retried on the next Loaded or visibility change.
            var d3dImage = field?.GetValue(_videoView) as D3DImage;

            if (d3dImage != null)
            {
                _d3dImage = d3dImage;
                _d3dImage.IsFrontBufferAvailableChanged += D3DImage_IsFrontBufferAvailableChanged;
                _d3dImage.Changed += D3DImage_Changed;
                CompositionTarget.Rendering += CompositionTarget_Rendering;
                // The stamp is reset at bind time so that time spent before monitoring began does
                // not count as a stall.
                _lastRenderTime = DateTime.Now;
                _isMonitoring = true;
            }
        }

        private void D3DImage_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A front-buffer change also counts as activity and restarts the timeout window.
            _lastRenderTime = DateTime.Now;
        }

        private void D3DImage_Changed(object sender, EventArgs e)
        {
            // The image changes each time VLC hands it a new frame, which is the activity watched.
            _lastRenderTime = DateTime.Now;
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            var elapsedSeconds = (DateTime.Now - _lastRenderTime).TotalSeconds;
            // Each WPF frame only checks the time since the last video frame. Example: with 5 s,
            // a 6 s stall raises one notice, and the stamp is reset so a longer stall raises one
            // more every 5 s rather than one every WPF frame.
            if (elapsedSeconds > _timeoutSeconds)
            {
                _lastRenderTime = DateTime.Now;
                RenderStatusChanged?.Invoke($"渲染超时 {_timeoutSeconds}s");
            }
        }

        public void Dispose()
        {
            if (_d3dImage != null)
            {
                _d3dImage.IsFrontBufferAvailableChanged -= D3DImage_IsFrontBufferAvailableChanged;
                _d3dImage.Changed -= D3DImage_Changed;
            }
            // Rendering is a static event and holds this instance until it is detached here.
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            if (_videoView != null)
            {
                _videoView.Loaded -= VideoView_Loaded;
                _videoView.IsVisibleChanged -= VideoView_IsVisibleChanged;
            }
        }
    }
}
