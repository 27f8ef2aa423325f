using LibVLCSharp.Shared;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalneRa.model;
using GalneRa.Tools;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace GalneRa.Pages
{
    /// <summary>
    /// A camera's recordings of a day, played in one view through the back manager's channel 0.
    /// </summary>
    public partial class PlaybackPage : Page
    {
        private readonly ILoggerService _logger;
        private readonly ThreadSafeLibVlc _vlc;
        private readonly PlaybackPageViewModel _viewModel;
        private MediaPlayer _player;
        private Media _media;
        private CameraItem _camera;
        private DateTime _day = DateTime.Today;

        public PlaybackPage(LibVLCPlaybackUp playback, ILoggerService logger)
        {
            _logger = logger;
            // Every playback page takes channel 0 of the back manager, so all players this page
            // makes come from that one instance.
            _vlc = playback.LibVLC(0, false);
            InitializeComponent();
            _viewModel = new PlaybackPageViewModel();
            DataContext = _viewModel;
            DatePicker.SelectedDateChanged += DatePicker_SelectedDateChanged;
            Unloaded += PlaybackPage_Unloaded;
        }

        private void Camera_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ListBox)sender).SelectedItem is CameraItem camera)
            {
                _camera = camera;
                ListRecordings();
            }
        }

        private void DatePicker_SelectedDateChanged(object sender, DateTime date)
        {
            _day = date;
            ListRecordings();
        }

        private void ListRecordings()
        {
            // With no camera picked, a date change lists nothing and the list keeps whatever it
            // showed before.
            if (_camera == null) return;
            var recordings = RecordingPathHelper.GetRecordings(_camera.DeviceId, _day);
            RecordingList.ItemsSource = recordings;
            NoRecordingText.Visibility = recordings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void RecordingList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RecordingList.SelectedItem is not RecordingFile recording) return;

            // One player serves every recording until the page unloads; a double-click only swaps
            // its media.
            _player ??= _vlc.CreateMediaPlayer();
            PlayerView.MediaPlayer = _player;
            // The old media is kept until the player has been given the new one, and it is
            // released whether or not the new one plays.
            var previous = _media;
            _media = _vlc.CreateLocalFileMedia(recording.Path);
            if (!await _vlc.SafePlayAsync(_player, _media))
            {
                _logger.Warn($"[Playback] 无法播放 {recording.Path}");
            }
            _vlc.SafeDisposeMedia(previous);
            PauseButton.Content = "暂停";
        }

        private async void Pause_Click(object sender, RoutedEventArgs e)
        {
            if (_player == null) return;
            // Any state other than playing, stopped or ended included, takes the play branch.
            if (_player.IsPlaying)
            {
                await _vlc.SafePauseAsync(_player);
                PauseButton.Content = "继续";
            }
            else
            {
                await _vlc.SafePlayAsync(_player);
                PauseButton.Content = "暂停";
            }
        }

        private async void SpeedComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_player != null && SpeedComboBox.SelectedItem is ComboBoxItem { Tag: string tag })
            {
                // Tags are parsed with the invariant culture, so "1.5" reads as one and a half
                // even under a comma-decimal locale.
                await _vlc.SafeSetRateAsync(_player, float.Parse(tag, CultureInfo.InvariantCulture));
            }
        }

        private async void NextFrame_Click(object sender, RoutedEventArgs e)
        {
            // Stepping leaves the player paused on the new frame.
            if (await _vlc.SafeNextFrameAsync(_player))
            {
                PauseButton.Content = "继续";
            }
        }

        private async void Mute_Click(object sender, RoutedEventArgs e)
        {
            if (_player == null) return;
            await _vlc.SafeMuteAsync(_player, !_player.Mute);
            // The label is read back from the player after the call, so it shows the state VLC
            // reports.
            MuteButton.Content = _player.Mute ? "取消静音" : "静音";
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            await _vlc.SafeStopAsync(_player);
            PauseButton.Content = "播放";
        }

        /// <summary>
        /// Leaving the page stops playback and releases the player; a later visit makes a new one.
        /// </summary>
        private async void PlaybackPage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_player == null) return;
            // The fields are cleared before the first await, so the other handlers that run during
            // the stop see no player and return early.
            var player = _player;
            var media = _media;
            _player = null;
            _media = null;
            PlayerView.MediaPlayer = null;
            await _vlc.SafeStopAsync(player);
            // The player is released before its media.
            _vlc.SafeDisposeMediaPlayer(player);
            _vlc.SafeDisposeMedia(media);
        }
    }
}
