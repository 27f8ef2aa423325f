/*
 * Shows live camera streams in a paged grid of 1, 4, 8, 9 or 16 tiles, with a single-camera focus
 * mode, a page-wide and a per-camera choice between high and smooth quality, background recording
 * of every camera, and a timer that checks the visible streams and repairs them. The page keeps
 * the shared state: current page, split count, focused camera, and parallel lists of VideoViews,
 * MediaPlayers and overlay canvases, all indexed by camera position. The nested layout, media,
 * navigation and recording managers read that state back through the page's internal properties.
 * On the first Loaded event, camera items are copied in, and one view and one player are created
 * per camera. The grid is then queued for rebuilding before playback is queued, and recording
 * starts for all cameras. Each page, split or focus change updates the state, then queues a layout
 * rebuild followed by InitMedia.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalneRa.Configurations;
using GalneRa.model;
using GalneRa.Services;
using GalneRa.Tools;
using static GalneRa.Tools.RenderHealthMonitor;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace GalneRa.Pages
{
    public partial class LivePage : Page, IDisposable, IEscHandler
    {
        /// <summary>
        /// The nested managers hold only a reference to the page, so they reach the logger through
        /// this property. The media manager's stuck-detection logging goes through it.
        /// </summary>
        internal ILoggerService Logger => _logger;
        private readonly ILoggerService _logger;
        /// <summary>
        /// The work is split across nested managers that receive this page in their constructors.
        /// They read its current page, split count and lists live rather than keeping their own
        /// copies.
        /// </summary>
        private readonly LivePageMediaManager _mediaManager;
        private readonly LivePageRecordingManager _recordingManager;
        private LivePageNavigationManager _navigationManager;
        private readonly LivePageLayoutManager _layoutManager;
        private readonly LivePageEventManager _eventManager;

        // 单分屏相关
        private LibVLC _libVLC;
        /// <summary>
        /// Factory keyed by camera index plus a flag. Playback always passes false; recording
        /// restarts pass true. Each call hands back the ThreadSafeLibVlc wrapper that owns player
        /// creation, stop, play and dispose for that index.
        /// </summary>
        private readonly Func<int, bool, ThreadSafeLibVlc> _vlcFactory;
        /// <summary>
        /// Taken from the recorder factory and handed to the recording manager, which builds one
        /// LibVLC instance per recorder from it.
        /// </summary>
        private readonly Func<int, bool, ThreadSafeLibVlc> _vlcRecord;

        /// <summary>
        /// One VideoView per camera, where position equals camera index. Layout rebuilds move these
        /// same views between tile grids instead of creating new ones.
        /// </summary>
        private List<VideoView> _videoViews = new();
        /// <summary>
        /// Overlay canvases, one per camera index, created lazily by the layout manager. Each
        /// canvas is named "canvas_N" so a click can be mapped back to its camera.
        /// </summary>
        private List<Canvas> _CanvasList = new();

        /// <summary>
        /// In single-split mode this holds the focused camera's index, because each camera is its
        /// own page there. In grid mode it is the zero-based page number.
        /// </summary>
        private int _currentPage = 0;
        /// <summary>
        /// Page-wide quality: true plays each camera's Url1, false plays its Url2.
        /// </summary>
        private bool _isChangeHigh=true;
        /// <summary>
        /// Tiles per page. Layout, paging and the playback range all compute the camera range as
        /// CurrentPage * CurrentSplitCount up to that plus the split count.
        /// </summary>
        private int _currentSplitCount = 4;
        private LivePageViewModel _viewModel;
        /// <summary>
        /// Parallel to _videoViews by camera index. A slot is briefly null while
        /// SafeReleaseOldPlayer swaps in a replacement player.
        /// </summary>
        private List<MediaPlayer> _mediaPlayers = new();
        /// <summary>
        /// Filled with each camera's DeviceId, in camera order, when camera data is loaded.
        /// </summary>
        private List<string> _oemDeviceIds=new List<string>();
        internal Func<int, bool, ThreadSafeLibVlc> VlcFactory;

        internal int CurrentPage => _currentPage;
        internal int CurrentSplitCount => _currentSplitCount;
        internal LivePageViewModel ViewModel => _viewModel;
        internal List<VideoView> VideoViews => _videoViews;
        internal List<MediaPlayer> MediaPlayers => _mediaPlayers;
        internal bool IsChangeHigh =>_isChangeHigh;
        /// <summary>
        /// Guards against a second full initialization when the page is loaded again after
        /// navigating away.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Flipped by ToggleLeftColumn. Esc and the tile right-click menu act only while this is
        /// true.
        /// </summary>
        private bool _isLeftHidden = false;
        /// <summary>
        /// -1 means no camera is focused. Mute, the single-view quality box and double-click
        /// toggling all check it.
        /// </summary>
        private int _focusedVideoIndex = -1; // 当前单分屏的摄像头索引 
        /// <summary>
        /// The saved split and page are overwritten only when GlobalData's SingleFullScreenIndex is
        /// -1. So moving focus from one camera straight to another keeps the grid layout that was
        /// active before the first focus.
        /// </summary>
        private int _savedSplitCount = 4;    // 保存的分屏数量 
        private int _savedCurrentPage = 0;   // 保存的页码 
        /// <summary>
        /// Set once Dispose has run. Unloaded then skips touching the already disposed timer and
        /// players.
        /// </summary>
        private bool isDisposed = false;


        /// <summary>
        /// Once started, the hook reports clicks on the given video views by index. The debounced
        /// layout timer refreshes its list of views whenever the page size or layout changes.
        /// </summary>
        private GlobalMouseHook _videoHook = new GlobalMouseHook();

        /// <summary>
        /// The view model is created and set as DataContext before the managers are built. The
        /// event manager receives that same instance, and the media, layout and navigation managers
        /// read it through ViewModel.
        /// </summary>
        public LivePage(Func<int, bool, ThreadSafeLibVlc> vlcFactory, LibVLCRecorderUp vlcRecordFactory, ILoggerService logger)
        {
            _logger = logger;
            _vlcFactory = vlcFactory;
            _vlcRecord = vlcRecordFactory.LibVLC;
            InitializeComponent();
            _viewModel = new LivePageViewModel();
            DataContext = _viewModel;
            // Disposing on dispatcher shutdown stops recording and releases the players even if
            // Unloaded never fires.
            this.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            this.Loaded += LivePage_Loaded;
            this.Unloaded += LivePage_Unloaded;
            _navigationManager=new LivePageNavigationManager(this);
            _mediaManager = new LivePageMediaManager(this, _vlcFactory, Dispatcher);
            _layoutManager = new LivePageLayoutManager(this, MainGrid, Dispatcher);
            _eventManager = new LivePageEventManager(this, _viewModel, _mediaManager, _layoutManager, Dispatcher);
            _recordingManager = new LivePageRecordingManager(_viewModel, _vlcRecord);
        }

        /// <summary>
        /// Leaving the page stops the stuck-detection timer and pauses every player. Loaded resumes
        /// them, so streams stay open but idle while the page is hidden.
        /// </summary>
        private void LivePage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!isDisposed)
            {
                _mediaManager.CleanTimer();
                PauseAllPlayers();
            }
        }

        /// <summary>
        /// The first load runs the full initialization. initGlobal awaits InitializeCameraData,
        /// which contains no await and so finishes synchronously. CreateMedia has therefore created
        /// the stuck timer before RestartTimer below enables it.
        /// </summary>
        private void LivePage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
            {
                _isInitialized = true;
                initGlobal();
            }
            else
            {
                ResumeAllPlayers();
            }
            // Runs on every load, so detection resumes after Unloaded disabled it.
            _mediaManager.RestartTimer();
        }

        /// <summary>
        /// Recording is stopped before the media players are disposed, and any exception is
        /// swallowed. The flag is set in finally, so a second call returns immediately whether or
        /// not the first call succeeded.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed) return;
            try
            {
                _recordingManager.Dispose();
                _mediaManager.Dispose();
            }
            catch { }
            finally 
            {
                // Set even when disposal threw, so shutdown and an explicit Dispose never run the
                // teardown twice.
                isDisposed = true;
            }
        }
        #region 各种方法
        /// <summary>
        /// Order matters. Camera items must exist before CreateMedia sizes the player lists, and
        /// pages must be counted before layout. InitializeSplitScreen and InitMedia both queue work
        /// at Background priority, and the layout item is queued first, so the grid is rebuilt
        /// before playback binds players to the views.
        /// </summary>
        public async void initGlobal()
        {
            await InitializeCameraData();
            // 初始化视频和播放器
            CreateMedia();
            // Needs the camera count copied in above; with no cameras and a split above 1 it
            // yields a single page.
            _navigationManager.CalculateTotalPages();
            // 初始化布局
            InitializeSplitScreen();
            // 初始化媒体
            InitMedia();
            // Recording covers every camera, not only those on the visible page.
            StartRecording();
            // 更新页面导航
            _navigationManager.UpdatePageNavigation();
        }
        /// <summary>
        /// Any exception from disposal is caught here, so application shutdown is not interrupted
        /// by media cleanup.
        /// </summary>
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            try
            {
                this.Dispose();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Callers change the page state first and then call this. The queued rebuild reads
        /// CurrentPage and CurrentSplitCount when it runs, not when it is queued.
        /// </summary>
        private void InitializeSplitScreen()
        {
            // 在UI线程执行，先UI后媒体
            Dispatcher.BeginInvoke(() =>
            {
                // Clears and rebuilds MainGrid from the page's current split count and page
                // number.
                _layoutManager.InitializeSplitScreen();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Lets the media manager reach the layout manager through the page, since it holds only a
        /// page reference.
        /// </summary>
        public void ReplaceVideoViewInLayoutByTag(int index) => _layoutManager.ReplaceVideoViewInLayoutByTag(index);
        public void ShowDeviceOverlay(int index, PlayerStatus status) => _layoutManager.ShowDeviceOverlay(index,status);
        public void ClearDeviceOverlay(int index) => _layoutManager.ClearDeviceOverlay(index);
       
        /// <summary>
        /// Each call appends to the view model collections and the device id list, so calling it
        /// twice would duplicate every camera. The _isInitialized guard on Loaded keeps it to a
        /// single call.
        /// </summary>
        private async Task InitializeCameraData()
        {
            // Re-reads DataContext so the collections filled below are the ones the XAML bindings
            // see.
            _viewModel = (LivePageViewModel)DataContext;
            foreach (var item in GlobalData.Instance.CameraItems)
            {
                _viewModel.CameraItems.Add(item);
                // DeviceId is recorded in the same order as CameraItems.
                _oemDeviceIds.Add(item.DeviceId);
            }

            foreach (var item in GlobalData.Instance.CameraItemsOut)
            {
                _viewModel.CameraItemsOut.Add(item);
            }
        }

        private void InitMedia() => _mediaManager.InitMedia();
        private void CreateMedia() => _mediaManager.CreateMedia();
 
        private void ResumeCurrentPagePlayers()
        {
        }

        private void StartRecording()
        {
            _recordingManager.StartRecording();
        }
        /// <summary>
        /// The recording manager returns a Task that is not awaited here, so the caller continues
        /// while the recorder stops and restarts.
        /// </summary>
        private void RestartRecording(int index)
        {
            _recordingManager.RestartRecording(index);
        }

        private void PauseAllPlayers()
        {
            _mediaManager.PauseAllPlayers();
        }

        private void MuteAllPlayers()
        {
        }

        private void ResumeAllPlayers()
        {
            _mediaManager.ResumeAllPlayers();
        }

        /// <summary>
        /// Maps the split count to the bottom bar image. Any count other than 1, 8, 9 or 16 falls
        /// back to the four-split image, the same as 4.
        /// </summary>
        private void SwitchSplitImagelist(int splitCount)
        {
            string img = string.Empty;
            switch (splitCount)
            {
                case 1:
                    img = "/Resources/img_live_bottom_one.png";
                    break;
                case 4:
                    img = "/Resources/img_live_bottom_four.png";
                    break;
                case 8:
                    img = "/Resources/img_live_bottom_eight.png";
                    break;
                case 9:
                    img = "/Resources/img_live_bottom_nine.png";
                    break;
                case 16:
                    img = "/Resources/img_live_bottom_sixteen.png";
                    break;
                // Keeps the bar image valid for split values the switch does not list.
                default:
                    img = "/Resources/img_live_bottom_four.png";
                    break;
            }

            _viewModel.SplitImageUrl = img;
        }
        #endregion
        /// <summary>
        /// 处理左侧数据命令
        /// </summary>
        private void LiveSubMenu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The list box's selected index is used directly as a camera index. Row N therefore
            // has to be CameraItems[N].
            var listBox = sender as ListBox;
            if (listBox != null)
            {
                var value = listBox.SelectedItem;
                var index = listBox.SelectedIndex;
                if (value != null && index >= 0)
                {
                    // Double-clicking the camera that is already focused does nothing, so it does
                    // not toggle back to the grid the way a double-click on its tile does.
                    if (_focusedVideoIndex == index) return;
                    SwitchToSingleSplit(index);
                }
            }
        }
        /// <summary>
        /// 静音设备
        /// </summary>
        private void Live_Mute_Click(object sender, RoutedEventArgs e)
        {
            // Audio can be toggled only while a single camera is focused.
            if(_focusedVideoIndex>=0)
            {
                ChangeMuteVideo(_focusedVideoIndex);
            }
        }

        /// <summary>
        /// Flips the mute state of one player and returns the new state. An index outside the
        /// player list returns false and changes nothing.
        /// </summary>
        private bool ChangeMuteVideo(int cameraIndex) 
        {
            if(cameraIndex >= _mediaPlayers.Count || cameraIndex < 0) return false;

            var mediaPlayer = MediaPlayers[cameraIndex];
            var mute = mediaPlayer.Mute;
            mediaPlayer.Mute=!mute;
            // The button shows the action it offers: a muted player shows the unmute image, an
            // audible one shows the mute image.
            if (mediaPlayer.Mute) 
                LivebtnMute.Source = new BitmapImage(new Uri("/Resources/img_live_bottom_unmute.png", UriKind.Relative));
            else
                LivebtnMute.Source = new BitmapImage(new Uri("/Resources/img_live_bottom_mute.png", UriKind.Relative));
            return mediaPlayer.Mute;
        }

        /// <summary>
        /// Forces mute on rather than toggling it, and resets the icon to the mute image. Leaving
        /// single view uses this so the camera does not stay audible in the grid.
        /// </summary>
        private void MutingVideo(int cameraIndex) 
        {
            if (cameraIndex >= _mediaPlayers.Count || cameraIndex < 0) return;
 
            _mediaManager.MutingVideo(cameraIndex);
            LivebtnMute.Source = new BitmapImage(new Uri("/Resources/img_live_bottom_mute.png", UriKind.Relative));
        }
        /// <summary>
        /// 单分屏模式仍然可以切换高低清
        /// </summary>
        private void ChangeCurrentHighComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) 
        {
            // Tag "1" selects high quality (Url1) and anything else selects Url2. The early return
            // below matters because ChangeSplitMode sets this box's index while no camera is
            // focused.
            if (ChangeCurrentHighComboBox.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out var value))
            {
                if (_focusedVideoIndex == -1) return;
                // Only the focused camera switches. The page-wide _isChangeHigh is left as it is,
                // so other cameras and later grid playback keep the page setting.
                var high = value == 1;
                var mrl = _mediaManager.GetCurrentMrl(_focusedVideoIndex, high);
                _mediaManager.SmoothSwitchQualityAsync(_focusedVideoIndex, mrl);
            }
        }
        /// <summary>
        /// 单分屏返回到之前的布局
        /// </summary>
        private void LiveBackLayout(object sender, RoutedEventArgs e)
        {
            // 恢复到之前的分屏模式和页码
            _currentSplitCount = _savedSplitCount;
            // Restores the split count and page saved when focus began, then clears focus.
            // BottomMenuChange("normal") resets SingleFullScreenIndex to -1, so the next focus
            // saves the layout again.
            _currentPage = _savedCurrentPage;
            _focusedVideoIndex = -1;

            // 切换下方显示隐藏
            BottomMenuChange("normal");

            // 重新初始化布局
            InitializeSplitScreen();
            // Runs after the layout rebuild is queued, so the restored page's players bind into
            // freshly built tiles.
            InitMedia();
        }

        private void ChangeHighComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ChangeHighComboBox.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out var value))
            {   bool high = value == 1;
                // Selecting the quality already in use is ignored, so no stream restarts.
                if (_isChangeHigh == high) return;
                // Keeps the single-view quality box in step with the page-wide choice before any
                // stream switches.
                ChangeSplitMode(value);
                // Must be set before the switch below, because that switch reads IsChangeHigh
                // through GetCurrentMrl to pick each camera's URL.
                _isChangeHigh = high;
                _mediaManager.CurrentPageSmoothSwitchQualityAsync();
              
            }
        }

        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            // Page 0 is the lower bound. In single mode the page equals the camera index, so for
            // example going from page 3 to page 2 also moves focus from camera 3 to camera 2.
            if (_currentPage > 0)
            {
                _currentPage--;
                // 单分屏模式下，如果当前有聚焦的窗口，需要更新聚焦索引
                if (_currentSplitCount == 1 && _focusedVideoIndex >= 0)
                {
                    _focusedVideoIndex = _currentPage;
                }
                InitializeSplitScreen();
                InitMedia();
                _navigationManager.UpdatePageNavigation();
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            // TotalPages holds the value from the last CalculateTotalPages call. For example, 10
            // cameras at 4 per page give 3 pages, so Next stops at page index 2.
            if (_currentPage < _navigationManager.TotalPages - 1)
            {
                _currentPage++;
                // 单分屏模式下，如果当前有聚焦的窗口，需要更新聚焦索引
                if (_currentSplitCount == 1 && _focusedVideoIndex >= 0)
                {
                    _focusedVideoIndex = _currentPage;
                }
                InitializeSplitScreen();
                InitMedia();
                _navigationManager.UpdatePageNavigation();
            }
        }
        /// <summary>
        /// Requests the tab change through the navigation service. The live streams are not stopped
        /// here; Unloaded pauses them if the page is removed.
        /// </summary>
        private void PlayBackTab_Click(object sender, RoutedEventArgs e)
        {
            TabNavigationService.RequestTabChange("Playback");
        }

        private void SplitModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box can raise SelectionChanged while InitializeComponent runs, before the
            // constructor assigns _viewModel. That early event is ignored.
            if (_viewModel == null) return;

            if (SplitModeComboBox.SelectedItem is ComboBoxItem { Tag: string tag} && int.TryParse(tag, out var value))
            {
                // The new split count is also stored in GlobalData. The page resets to the first
                // page, and pages are recounted before the layout is rebuilt.
                GlobalData.Instance.SplitCount = value;
                _currentSplitCount = value;
                _currentPage = 0;
                _navigationManager.CalculateTotalPages();
                InitializeSplitScreen();
                InitMedia();
                SwitchSplitImagelist(value);
                _navigationManager.UpdatePageNavigation();
            }
        }
        /// <summary>
        /// Hides or shows the left column and asks the shell to toggle its own menu, so both change
        /// together.
        /// </summary>
        private void FullScreen(object sender, RoutedEventArgs e)
        {
            ToggleLeftColumn();
            TabNavigationService.RequestTabChange("ToggleMenu");
        }
        public void OnEscPressed()
        {
            // Esc only exits full screen; when the left column is already visible it does nothing.
            if (_isLeftHidden) 
            {
                ToggleLeftColumn();
                TabNavigationService.RequestTabChange("ToggleMenu");
            }
        }

        /// <summary>
        /// This can be reached from the stuck-detection timer thread. Invoke runs the logout
        /// request on the page's UI thread and blocks the caller until it finishes.
        /// </summary>
        public void LoginOut() 
        {
            Dispatcher.Invoke(() => 
            {
                TabNavigationService.RequestTabChange("Logout");
            });
           
        }
        /// <summary>
        /// Restoring sets the columns back to a 14:86 star ratio and the rows to 92:8. Hiding gives
        /// the left column and the lower-left row zero size, so the video area fills the page.
        /// </summary>
        public void ToggleLeftColumn()
        {
            if (_isLeftHidden)
            {
                // 恢复
                LeftColumn.Width = new GridLength(14, GridUnitType.Star);
                RightColumn.Width = new GridLength(86, GridUnitType.Star);
                FllowRightColumn.Height = new GridLength(92, GridUnitType.Star);
                FllowLeftColumn.Height = new GridLength(8, GridUnitType.Star);
                FullbtnIma.Source = new BitmapImage(new Uri("/Resources/img_live_bottom_fullscreen.png", UriKind.Relative));
            }
            else
            {
                // 隐藏
                LeftColumn.Width = new GridLength(0);
                RightColumn.Width = new GridLength(1, GridUnitType.Star);
                FllowRightColumn.Height = new GridLength(1, GridUnitType.Star);
                FllowLeftColumn.Height = new GridLength(0);
                FullbtnIma.Source = new BitmapImage(new Uri("/Resources/img_live_bottom_back.png", UriKind.Relative));
            }

            // Flipped only after the layout change, so the branch above reads the state before the
            // toggle.
            _isLeftHidden = !_isLeftHidden;
        }
        /// <summary>
        /// v is the newly chosen page-wide quality, where 1 means high. When the single-view box's
        /// tag differs from v, its SelectedIndex is set to 0 for v == 1 and to 1 otherwise. That
        /// selection change raises its own SelectionChanged, which returns early unless a camera is
        /// focused.
        /// </summary>
        private void ChangeSplitMode(int v)
        {
            if (ChangeCurrentHighComboBox.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, out var value))
            {
                if ((v != value))
                {
                    if (v == 1)
                    {
                        // 当前高清 ， 高清改成流畅
                        ChangeCurrentHighComboBox.SelectedIndex = 0;
                    }
                    else
                    {
                        ChangeCurrentHighComboBox.SelectedIndex = 1;

                    }
                }
            }
        }

        /// <summary>
        /// Toggles focus on one camera. Example: on a 4-split at page 1, focusing camera 6 saves
        /// (4, 1) and switches to split 1, page 6. Focusing camera 6 again restores the 4-split at
        /// page 1 and mutes camera 6.
        /// </summary>
        private void SwitchToSingleSplit(int index) 
        {
            // The index must address a camera item. Anything outside that range is logged and
            // ignored.
            if (index < 0 || index >= _viewModel.CameraItems.Count)
            {
                Console.WriteLine($"无效的摄像头索引: {index}");
                return;
            }
         
            // Only a repeat on the focused camera restores the grid. Any other camera, even while
            // in single mode, moves focus to it.
            if (_currentSplitCount == 1 && index == _focusedVideoIndex)
            {
                // 当前是单分屏且就是这个视频，恢复分屏
                _currentSplitCount = _savedSplitCount;
                _currentPage = _savedCurrentPage;
                // Mutes the camera before focus is cleared, so audio turned on in single view does
                // not continue in the grid.
                MutingVideo(_focusedVideoIndex);
                _focusedVideoIndex = -1;
                //只是为了控制底部菜单
                BottomMenuChange("normal");
                Console.WriteLine($"恢复到 {_currentSplitCount} 分屏模式，第 {_currentPage + 1} 页");
            }
            else
            {
                //当前正常模式 ， 保存参数
                if (GlobalData.Instance.SingleFullScreenIndex == -1)
                {
                    // SingleFullScreenIndex is -1 only while no camera is focused. The layout is
                    // therefore saved from the grid and never overwritten by the single view.
                    _savedSplitCount = _currentSplitCount;
                    _savedCurrentPage = _currentPage;
                }
                // 切换到单分屏
                _focusedVideoIndex = index;
                _currentSplitCount = 1;
                // In single mode each camera is one page, so the page number becomes the camera
                // index. InitMedia and CheckAndRecoveryPlaybacks both rely on this.
                _currentPage = index; // 设置到对应的页码
                //只是为了控制底部菜单
                BottomMenuChange("full");
                Console.WriteLine($"切换到单分屏模式，显示摄像头: {_viewModel.CameraItems[index].CameraName} (索引: {index})");
            }
            // Both paths rebuild the layout and then restart playback for the new visible range.
            InitializeSplitScreen();
            InitMedia();
        }

        /// <summary>
        /// The hook reports clicks by view index from outside the UI thread. Invoke brings the
        /// left-click focus toggle onto the UI thread. The right-click callback posts an empty
        /// action.
        /// </summary>
        private void InitializeGlobalMouseHook()
        {
            _videoHook.Start(_videoViews.ToArray(), index =>
            {
                Dispatcher.Invoke(() => SwitchToSingleSplit(index));
            },
            index =>
            {
                Dispatcher.Invoke(() => { });
            });
        }

        private void InitializeSize()
        {
            // Both events feed the same debounce timer, so a burst of layout passes only refreshes
            // the hook once.
            SizeChanged += OnWindowLayoutChanged;
            LayoutUpdated += OnWindowLayoutChanged;
        }
        /// <summary>
        /// Created on the first layout event and reused afterwards, so the Tick handler is attached
        /// only once.
        /// </summary>
        private DispatcherTimer _layoutTimer;
        /// <summary>
        /// Debounces layout changes: each event restarts a 100 ms timer. For example, events at 0,
        /// 40 and 80 ms produce one refresh at about 180 ms, which hands the hook the current
        /// views.
        /// </summary>
        private void OnWindowLayoutChanged(object sender, EventArgs e)
        {
            // 如果没有定时器，创建一个并防抖
            if (_layoutTimer == null)
            {
                _layoutTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100) // 防抖间隔可调
                };

                _layoutTimer.Tick += (s, args) =>
                {
                    // Stopping inside Tick makes the refresh run once per burst instead of every
                    // 100 ms.
                    _layoutTimer.Stop();
                    _videoHook.UpdateVideoViews(_videoViews.ToArray());
                };
            }

            // 重新启动计时器，防止连续触发一直执行
            _layoutTimer.Stop();
            _layoutTimer.Start();

        }


        /// <summary>
        /// "normal" shows the grid menu and clears GlobalData.SingleFullScreenIndex. Any other tag
        /// shows the single-view menu and stores _focusedVideoIndex, so callers must set the focus
        /// index before calling with "full".
        /// </summary>
        private void BottomMenuChange(string tag) 
        {
            if(tag== "normal")
            {
                NormalBottomMenu.Visibility = Visibility.Visible;
                FullBottomMenu.Visibility = Visibility.Collapsed;
                GlobalData.Instance.SingleFullScreenIndex = -1;
            }
            else
            {
                GlobalData.Instance.SingleFullScreenIndex = _focusedVideoIndex;
                NormalBottomMenu.Visibility = Visibility.Collapsed;
                FullBottomMenu.Visibility = Visibility.Visible;
            }
        }

        #region 各种管理器
        /// <summary>
        /// Routes clicks that a global mouse hook reports for video views onto the UI thread, and
        /// sends left clicks to the layout manager.
        /// </summary>
        public class LivePageEventManager
        {
            private readonly LivePageViewModel _viewModel;
            private readonly LivePageMediaManager _mediaManager;
            private readonly LivePageLayoutManager _layoutManager;
            private readonly Dispatcher _dispatcher;
            private GlobalMouseHook _videoHook;
            private readonly LivePage _parent;

            public LivePageEventManager(LivePage parent, LivePageViewModel viewModel,
                LivePageMediaManager mediaManager, LivePageLayoutManager layoutManager,
                Dispatcher dispatcher)
            {
                _viewModel = viewModel;
                _mediaManager = mediaManager;
                _layoutManager = layoutManager;
                _dispatcher = dispatcher;
                _parent = parent;
            }

            /// <summary>
            /// Each call creates and starts a new hook over a snapshot of the given views.
            /// Callbacks arrive by view index and are marshalled with Invoke onto the page's
            /// dispatcher.
            /// </summary>
            public void InitializeGlobalMouseHook(List<VideoView> videoViews)
            {
                _videoHook = new GlobalMouseHook();
                _videoHook.Start(videoViews.ToArray(), index =>
                {
                    _dispatcher.Invoke(() => HandleVideoLeftClick(index));
                },
                index =>
                {
                    _dispatcher.Invoke(() => HandleVideoRightClick(index));
                });
            }

            public void InitializeSize(LivePage page)
            {
                page.SizeChanged += OnWindowLayoutChanged;
                page.LayoutUpdated += OnWindowLayoutChanged;
            }

            /// <summary>
            /// Disposes the hook if one was created. Calling it before InitializeGlobalMouseHook
            /// does nothing.
            /// </summary>
            public void Cleanup()
            {
                _videoHook?.Dispose();
            }

            // LiveSubMenu 双击事件
            public void HandleLiveSubMenuDoubleClick(object sender, MouseButtonEventArgs e)
            {
            }

            // Mute 点击事件
            public void HandleMuteClick()
            {
            }

            // 高清清晰度修改
            public void HandleCurrentHighComboBoxChange(object sender, SelectionChangedEventArgs e)
            {
            }

            // 单分屏返回
            public void HandleBackLayout(object sender, RoutedEventArgs e)
            {
            }

            // 多任务布局高清修改
            public void HandleHighComboBoxChange(object sender, SelectionChangedEventArgs e)
            {
            }

            // 单分屏布局修改
            public void HandleSplitModeComboBoxChange(object sender, SelectionChangedEventArgs e)
            {
            }


            private void HandleVideoLeftClick(int index)
            {
                _layoutManager.SwitchToSingleSplit(index);
            }

            private void HandleVideoRightClick(int index)
            {
            }

            private void OnWindowLayoutChanged(object sender, EventArgs e)
            {
            }
        }

        /// <summary>
        /// Builds MainGrid's tiles from the page's split count and page number. It attaches each
        /// camera's VideoView and overlay canvas to a tile, and draws placeholder and device-status
        /// overlays.
        /// </summary>
        public class LivePageLayoutManager
        {
            public int CurrentSplitCount { get; set; } = 4;
            public int SavedSplitCount { get; set; } = 4;
            public int FocusedVideoIndex { get; set; } = -1;
            public int SavedCurrentPage { get; set; }
            /// <summary>
            /// Builds the camera name label that each tile's overlay canvas shows.
            /// </summary>
            private LayoutEl _layout=new LayoutEl();
            private readonly Grid _mainGrid;
            private readonly Dispatcher _dispatcher;
            private readonly LivePage _parent;
            public LivePageLayoutManager(LivePage parent,Grid mainGrid, Dispatcher dispatcher)
            {
                _parent = parent;
                _mainGrid = mainGrid;
                _dispatcher = dispatcher;
            }


            /// <summary>
            /// Clears MainGrid completely and rebuilds it. In regular splits, tile i shows camera
            /// CurrentPage * split + i, placed row-major. For example, on a 9-split at page 2, tile
            /// 4 shows camera 22 in row 1, column 1.
            /// </summary>
            public void InitializeSplitScreen()
            {
                _mainGrid.Children.Clear();
                _mainGrid.RowDefinitions.Clear();
                _mainGrid.ColumnDefinitions.Clear();

                // Rows and columns are added before tiles are placed, because the regular layout
                // divides by ColumnDefinitions.Count.
                SetGridDimensions(_parent.CurrentSplitCount);

                if (_parent.CurrentSplitCount == 1)
                {
                    // 单分屏
                    int index = _parent.CurrentPage;
                    // In single mode CurrentPage is the camera index, so the one tile shows that
                    // camera.
                    var screenItem = CreateScreenItem(1, index);
                    Grid.SetRow(screenItem, 0);
                    Grid.SetColumn(screenItem, 0);
                    _mainGrid.Children.Add(screenItem);
                }
                else if (_parent.CurrentSplitCount == 8)
                {
                    // 8分屏
                    CreateEightSplitLayout();
                    // The eight-split layout places its own tiles, so the regular loop is skipped.
                    return;
                }
                else
                {
                    // 常规分屏
                    for (int i = 0; i < _parent.CurrentSplitCount; i++)
                    {
                        var screenItem = CreateScreenItem(i + 1, _parent.CurrentPage * _parent.CurrentSplitCount + i);
                        int row = i / _mainGrid.ColumnDefinitions.Count;
                        int col = i % _mainGrid.ColumnDefinitions.Count;

                        Grid.SetRow(screenItem, row);
                        Grid.SetColumn(screenItem, col);
                        _mainGrid.Children.Add(screenItem);
                    }
                }
            }

            /// <summary>
            /// Uses the 4x4 grid: one tile spans the top-left 3x3, three tiles fill column 3 in
            /// rows 0 to 2, and four tiles fill row 3. That covers all 16 cells. On page 1 the
            /// large tile shows camera 8, the right column cameras 9 to 11, and the bottom row
            /// cameras 12 to 15.
            /// </summary>
            private void CreateEightSplitLayout()
            {
                // 第1个大窗口占3x3网格
                var largeScreen = CreateScreenItem(1, _parent.CurrentPage * 8);
                Grid.SetRow(largeScreen, 0);
                Grid.SetColumn(largeScreen, 0);
                Grid.SetRowSpan(largeScreen, 3);
                Grid.SetColumnSpan(largeScreen, 3);
                _mainGrid.Children.Add(largeScreen);

                // 第2-4个窗口在右侧一列
                for (int i = 0; i < 3; i++)
                {
                    var smallScreen = CreateScreenItem(i + 2, _parent.CurrentPage * 8 + i + 1);
                    Grid.SetRow(smallScreen, i);
                    Grid.SetColumn(smallScreen, 3);
                    _mainGrid.Children.Add(smallScreen);
                }

                // 第5-8个窗口在底部一行
                for (int i = 0; i < 4; i++)
                {
                    var smallScreen = CreateScreenItem(i + 5, _parent.CurrentPage * 8 + i + 4);
                    Grid.SetRow(smallScreen, 3);
                    Grid.SetColumn(smallScreen, i);
                    _mainGrid.Children.Add(smallScreen);
                }
            }

            /// <summary>
            /// Adds equal-size rows and columns. The listed counts give square grids. Any other
            /// count uses cols = ceil(sqrt(n)) and rows = ceil(n / cols); for example 6 gives 3
            /// columns and 2 rows.
            /// </summary>
            private void SetGridDimensions(int splitCount)
            {
                // 根据分屏数量设置行列数
                if (splitCount == 8)
                {
                    // 8分屏使用4x4布局
                    for (int i = 0; i < 4; i++)
                    {
                        _mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        _mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    }
                }
                else
                {
                    int rows, cols;
                    switch (splitCount)
                    {
                        case 1:
                            rows = 1; cols = 1;
                            break;
                        case 4:
                            rows = 2; cols = 2;
                            break;
                        case 9:
                            rows = 3; cols = 3;
                            break;
                        case 16:
                            rows = 4; cols = 4;
                            break;
                        default:
                            cols = (int)Math.Ceiling(Math.Sqrt(splitCount));
                            rows = (int)Math.Ceiling((double)splitCount / cols);
                            break;
                    }

                    for (int i = 0; i < rows; i++)
                    {
                        _mainGrid.RowDefinitions.Add(new RowDefinition());
                    }
                    for (int j = 0; j < cols; j++)
                    {
                        _mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    }
                }
            }

            /// <summary>
            /// Wraps a video view in a Grid inside a styled Border whose Tag carries the 1-based
            /// tile number. A tile with a real camera reuses that camera's VideoView and overlay
            /// canvas. A tile past the last camera gets a new black view with a "no camera"
            /// placeholder.
            /// </summary>
            private Border CreateScreenItem(int screenIndex, int cameraIndex)
            {
                VideoView videoView;
                // 确保摄像头索引有效
                if (cameraIndex < _parent.VideoViews.Count && cameraIndex < _parent.ViewModel.CameraItems.Count)
                {
                    // 有对应的视频视图和摄像头数据
                    videoView = _parent.VideoViews[cameraIndex];
                    // A WPF element can have only one logical parent, so the view is taken out of
                    // its previous tile's Grid before it is added to the new one.
                    if (videoView.Parent is Grid parentGrid)
                    {
                        // 如果视频视图已经在其他Grid中，先从原来的Grid中移除
                        parentGrid.Children.Remove(videoView);
                    }
                    // The label shows the camera name and is pinned 20 units from the canvas's
                    // top-right corner.
                    var vb = _layout.CreateViewbox(_parent.ViewModel.CameraItems[cameraIndex].CameraName);
                    var canvasOverlay = CreateCanvas(cameraIndex);
                    // The label of an earlier layout is replaced, not stacked under the new one.
                    foreach (var oldLabel in canvasOverlay.Children.OfType<Viewbox>().ToList()) canvasOverlay.Children.Remove(oldLabel);
                    canvasOverlay.Children.Add(vb);
                    Canvas.SetRight(vb, 20);
                    Canvas.SetTop(vb, 20); 
                    // The overlay canvas becomes the VideoView's content, so it sits over the
                    // video and receives the clicks.
                    videoView.Content = canvasOverlay;
                }
                else
                {
                    // 创建黑色背景的空VideoView
                    videoView = new VideoView
                    {
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Background = Brushes.Black
                    };
                }
                // 创建网格容器
                var grid = new Grid();
                // The view must already be in this Grid before the placeholder is shown, because
                // the placeholder attaches itself to the view's parent Grid.
                grid.Children.Add(videoView);


                // Same condition as the else branch above: the tile has no camera item or no view
                // for this index.
                if (cameraIndex >= _parent.ViewModel.CameraItems.Count || cameraIndex >= _parent.VideoViews.Count)
                {
                    ShowNoVideoPlaceholderWithImage(videoView, "无摄像头");
                }
                var viewModel = new ScreenInfo
                {
                    Index = screenIndex,
                };
                Style screenItemStyle = null;
                // Invoke on the page's own dispatcher runs synchronously when already on the UI
                // thread. The style is therefore resolved before the Border is built.
                _parent.Dispatcher.Invoke(() =>
                {
                    screenItemStyle = _parent.FindResource("ScreenItemStyle") as Style;
                });
                var container = new Border
                {
                    Style = screenItemStyle,
                    Child = grid,
                    Tag = viewModel
                };

                return container;
            }

            /// <summary>
            /// Grows the list until the index exists, so every new canvas is named after its
            /// position and the name always equals its camera index. Existing canvases are returned
            /// as they are, keeping their handlers and overlays.
            /// </summary>
            private Canvas CreateCanvas(int index)
            {
                while (index >= _parent._CanvasList.Count)
                {
                    // 创建透明Canvas用于控制视图
                    var canvasOverlay = new Canvas
                    {
                        Name = $"canvas_{_parent._CanvasList.Count}",
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#01000000")),
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };

                    // Handlers are attached once, when the canvas is created; reusing a canvas
                    // does not attach them again.
                    canvasOverlay.MouseLeftButtonDown += Canvas_Click;
                    canvasOverlay.MouseRightButtonDown += Canvas_Right_Click;
                    _parent._CanvasList.Add(canvasOverlay);
                }
                return _parent._CanvasList[index];
            }

            /// <summary>
            /// A double-click finds the camera from the canvas name and toggles single view for it,
            /// using the same toggle as the left list.
            /// </summary>
            private void Canvas_Click(object sender, MouseButtonEventArgs e)
            {
                Canvas canvas = sender as Canvas;
                //双击触发放大至全屏
                if (e.ClickCount == 2)
                {
                    var index = GetCameraIndexFromString(canvas.Name);
                    if (index != null)
                    {
                        _parent.SwitchToSingleSplit(index.Value);
                    }
                }

            }

            /// <summary>
            /// The context menu appears only while full screen is active. It has one entry, which
            /// leaves full screen through OnEscPressed. Marking the event handled stops the right
            /// click from bubbling further.
            /// </summary>
            private void Canvas_Right_Click(object sender, MouseButtonEventArgs e)
            {
                if (e.ChangedButton == MouseButton.Right)
                {
                    if (!_parent._isLeftHidden) return;
                    var contextMenu = new ContextMenu();
                    var menuItem1 = new MenuItem { Header = "退出全屏" };
                    menuItem1.Click += (s, args) => _parent.OnEscPressed(); 
                    var menuItem2 = new MenuItem { Header = "缩小" };
                    menuItem2.Click += (s, args) => MessageBox.Show("执行缩小");
                    var menuItem3 = new MenuItem { Header = "关闭视频" };
                    menuItem3.Click += (s, args) => MessageBox.Show("关闭视频操作");
                    contextMenu.Items.Add(menuItem1);
                    contextMenu.PlacementTarget = sender as UIElement;
                    contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                    contextMenu.IsOpen = true;
                    e.Handled = true;
                }
            }
            /// <summary>
            /// Parses names of the form "canvas_N": "canvas_7" gives 7. Null, empty, another
            /// prefix, more than one underscore or a non-number such as "canvas_x" give null.
            /// </summary>
            public int? GetCameraIndexFromString(string input)
            {
                if (string.IsNullOrEmpty(input)) return null;

                // 使用下划线分割字符串
                var parts = input.Split('_');
                if (parts.Length == 2 && parts[0] == "canvas" && int.TryParse(parts[1], out int result))
                {
                    return result;
                }

                return null;
            }
            public void SwitchToSingleSplit(int index)
            {
                // 此操作仅保留兼容性，实际逻辑在主类中处理
            }
            /// <summary>
            /// 进行占位处理 ， 主要说明错误文案和错误图片
            /// </summary>
            /// <param name="videoView"></param>
            /// <param name="status"></param>
            public void ShowPlaceholder(VideoView videoView, PlayerStatus status) 
            {
                // Maps a player status to the overlay text and image before drawing the
                // placeholder.
                var outmsg = StatusInfoProvider.GetText(status);
                var outimgs = StatusInfoProvider.GetImagePath(status);
                ShowNoVideoPlaceholderWithImage(videoView, outmsg, outimgs);
            }

            /// <summary>
            /// Runs synchronously on the UI dispatcher. Any earlier placeholder is removed first,
            /// so a view carries at most one. If the view is not inside a Grid nothing is shown,
            /// and any exception is swallowed.
            /// </summary>
            public void ShowNoVideoPlaceholderWithImage(VideoView videoView, string message, string? imagePath = null)
            {
                _dispatcher.Invoke(() =>
                {
                    try
                    {
                        // 清除已有叠加层
                        ClearPlaceholder(videoView);

                        // 创建遮罩边框
                        Border overlayBorder = new Border()
                        {
                            Background = new SolidColorBrush(Color.FromRgb(45, 45, 48))
                 ,
                            Tag = "VideoPlaceholderOverlay",
                            Name = "videoPlaceholderOverlay",
                            Opacity =0.5f
                        };

                        // 图文内容
                        var content = new StackPanel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Orientation = Orientation.Vertical
                        };

                        // 图片部分（默认图片路径）
                        var image = new System.Windows.Controls.Image
                        {
                            Source = new BitmapImage(new Uri(string.IsNullOrEmpty(imagePath) ? "/Resources/img_live_offline.png" : imagePath, UriKind.Relative)),
                            Width = 111,
                            Height = 100,
                            Margin = new Thickness(0, 0, 0, 10)
                        };

                        // 文本提示部分
                        var textBlock = new TextBlock
                        {
                            Text = string.IsNullOrEmpty(message) ? "无视频信号" : message,
                            Foreground = System.Windows.Media.Brushes.LightGray,
                            FontSize = 14,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextAlignment = TextAlignment.Center
                        };

                        // 添加到容器
                        content.Children.Add(image);
                        content.Children.Add(textBlock);

                        // 设置 Border 内容
                        overlayBorder.Child = content;

                        // 添加到视频显示父容器中
                        var parent = videoView.Parent as Grid;
                        if (parent != null)
                        {
                            // The high Z-index keeps the semi-transparent overlay drawn above the
                            // video view and its canvas.
                            Panel.SetZIndex(overlayBorder, 1000);
                            parent.Children.Add(overlayBorder);
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }

            /// <summary>
            /// Removes every Border in the view's parent Grid that is tagged or named as a
            /// placeholder. A null view or a view without a Grid parent is ignored.
            /// </summary>
            public void ClearPlaceholder(VideoView videoView)
            {
                _dispatcher.Invoke(() =>
                {
                    try
                    {
                        var parent = videoView?.Parent as Grid;
                        if (parent != null)
                        {
                            // 移除Tag或Name为占位标记的Border
                            var overlaysByTag = parent.Children.OfType<Border>()
                                .Where(b => b.Tag?.ToString() == "VideoPlaceholderOverlay" || b.Name == "videoPlaceholderOverlay")
                                .ToList();

                            foreach (var overlay in overlaysByTag)
                            {
                                parent.Children.Remove(overlay);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }

            /// <summary>
            /// Draws the status overlay on the camera's canvas. Canvases exist only for cameras
            /// whose tiles have been laid out, so an index with no canvas throws inside and is
            /// silently ignored.
            /// </summary>
            public void ShowDeviceOverlay(int index,PlayerStatus status)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var outmsg = StatusInfoProvider.GetText(status);
                        var outimgs = StatusInfoProvider.GetImagePath(status);
                        // 根据索引来定位某一个摄像头
                        CanvasOverlayHelper.ShowOverlay(_parent._CanvasList[index], outmsg, outimgs);
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }
            /// <summary>
            /// Same lookup as ShowDeviceOverlay. The player's Playing handler calls this, so a
            /// status overlay disappears once the stream plays.
            /// </summary>
            public void ClearDeviceOverlay(int index) 
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // 根据索引来定位某一个摄像头
                        CanvasOverlayHelper.ClearOverlay(_parent._CanvasList[index]);
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }

            /// <summary>
            /// 脱离绑定（解除 videoView 与 mediaPlayer 的引用）
            /// </summary>
            public void DetachAllVideoViews()
            {
                // Clears each view's player binding; a failure on one view does not stop the
                // others.
                foreach (var videoView in _parent.VideoViews)
                {
                    try
                    {
                        // 解除绑定，避免 UI 线程操作被阻塞
                        videoView.MediaPlayer = null;
                    }
                    catch
                    {
                        // 忽略异常
                    }
                }
            }

            /// <summary>
            /// 重新绑定（重新关联 mediaPlayer 与 videoView）
            /// </summary>
            public void ReattachAllVideoViews()
            {
                // Pairs views and players by index, up to the shorter list, and turns off VLC's
                // own title display on each reattached player.
                for (int i = 0; i < _parent.VideoViews.Count; i++)
                {
                    if (i < _parent.MediaPlayers.Count)
                    {
                        var videoView = _parent.VideoViews[i];
                        var player = _parent.MediaPlayers[i];

                        try
                        {
                            videoView.MediaPlayer = player;

                            player.SetVideoTitleDisplay(Position.Disable, 0); // 关闭视频标题显示

                        }
                        catch
                        {
                            // 忽略异常
                        }
                    }
                }
            }

            /// <summary>
            /// Looks through every tile for a VideoView whose int Tag equals the camera index, and
            /// swaps in the camera's current view at the same child position. The placeholder
            /// overlay's Z-order is kept that way. Only the first match is replaced. Black filler
            /// views carry no Tag and are never matched.
            /// </summary>
            public void ReplaceVideoViewInLayoutByTag(int cameraIndex)
            {
                if (cameraIndex < 0 || cameraIndex >= _parent.VideoViews.Count)
                    return;

                var newView = _parent.VideoViews[cameraIndex];
                _parent.Dispatcher.Invoke(() =>
                {          
                    foreach (var border in _mainGrid.Children.OfType<Border>().ToList())
                    {
                        if (border.Child is Grid innerGrid)
                        {
                            for (int i = 0; i < innerGrid.Children.Count; i++)
                            {
                                if (innerGrid.Children[i] is VideoView view && view.Tag is int tag)
                                {
                                    if (tag == cameraIndex)
                                    {
                                        innerGrid.Children.RemoveAt(i);
                                        innerGrid.Children.Insert(i, newView);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Owns player creation, playback start, quality switching, pause and resume, and a
        /// 60-second stuck check that escalates from reopening a stream to fetching a new address
        /// from the service. Shared per-camera lists (players, views, quality flags, retry counts)
        /// are indexed by camera position and grown in step by CreateMedia.
        /// </summary>
        public class LivePageMediaManager : IDisposable
        {
            private readonly Func<int, bool, ThreadSafeLibVlc> _vlcSafe;
            private readonly Dispatcher _dispatcher;
            private readonly LivePage _parent;
            private System.Timers.Timer _stuckTimer;
            /// <summary>
            /// Written by the timer handler, which runs on thread-pool threads, so it is volatile.
            /// It blocks a new check while the previous one is still running.
            /// </summary>
            private volatile bool _isCheckingRecovery = false;
            private bool _stuckDetectionInitialized = false;
            /// <summary>
            /// Set while an InitMedia batch is queued. A second InitMedia in that window is
            /// dropped.
            /// </summary>
            private bool _isSwitchingPage = false;
            /// <summary>
            /// Timestamp written at each timer tick and prefixed to that run's log lines, so the
            /// lines of one check can be grouped.
            /// </summary>
            private string Recoverflag;
            private readonly object _mediaLock = new object();
            private readonly SemaphoreSlim _playbackSemaphore = new SemaphoreSlim(1, 1);
            private readonly SemaphoreSlim _playSemaphore = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Consecutive failed checks per camera, reset to 0 by any successful check or reopen.
            /// A value above 2 sends recovery straight to an address refresh.
            /// </summary>
            private List<int> _reTryCount { get; set; } = new List<int>();

            /// <summary>
            /// Each player's handler is stored so SafeReleaseOldPlayer and Dispose can unsubscribe
            /// the same delegate instance they subscribed.
            /// </summary>
            private readonly ConcurrentDictionary<MediaPlayer, EventHandler<EventArgs>> _playingHandlers = new();
            private readonly ConcurrentDictionary<MediaPlayer, EventHandler<MediaPlayerMediaChangedEventArgs>> _changeMediaHandlers = new();
            private readonly ConcurrentDictionary<MediaPlayer, EventHandler<EventArgs>> _endMediaHandlers = new();
            public List<string> OemDeviceIds { get; } = new List<string>();
            /// <summary>
            /// Per camera, true when the running stream was started from Url1. SafePlayMedia
            /// compares it with the requested quality to skip restarting a stream that already
            /// matches.
            /// </summary>
            public List<bool> MediaPlayersHigh { get; } = new List<bool>();
            private readonly PingUtility _pingUtility = new PingUtility();
            /// <summary>
            /// 视频媒体管理
            /// </summary>
            public LivePageMediaManager(LivePage parent, Func<int, bool, ThreadSafeLibVlc> vlcFactory, Dispatcher dispatcher)
            {
                // A null parent is rejected. A null dispatcher falls back to the calling thread's
                // dispatcher.
                _parent = parent ?? throw new ArgumentNullException(nameof(parent));
                _vlcSafe = vlcFactory;
                _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
            }

            /// <summary>
            /// Starts playback for the visible cameras: the focused camera in single mode,
            /// otherwise the range [page * split, min(page * split + split, count)). For example, a
            /// 9-split on page 1 with 12 cameras plays 9 to 11.
            /// </summary>
            public void InitMedia()
            {
                if (_isSwitchingPage)
                    return; // 如果正在切换，则忽略此次请求

                // PlayMedia does not wait for the stream, so the flag is cleared once every start
                // request is issued, not when the streams are playing.
                _isSwitchingPage = true; 
                _dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        if (_parent.CurrentSplitCount == 1)
                        {
                            PlayMedia(_parent.CurrentPage, _parent.IsChangeHigh);
                        }
                        else
                        {
                            int startIndex = _parent.CurrentPage * _parent.CurrentSplitCount;
                            int endIndex = Math.Min(startIndex + _parent.CurrentSplitCount, _parent.ViewModel.CameraItems.Count);

                            for (int i = startIndex; i < endIndex; i++)
                            {
                                int index = i;
                                PlayMedia(index, _parent.IsChangeHigh);
                            }
                        }
                    }
                    finally
                    {
                        _isSwitchingPage = false; 
                    }
                }, DispatcherPriority.Background);
            }


            /// <summary>
            /// Creates views and players only from the current player count up to the camera count,
            /// so repeated calls add the missing ones only. Both flag lists grow in the same loop,
            /// keeping all four lists the same length.
            /// </summary>
            public void CreateMedia()
            {
                // 确保有足够的摄像头和视图
                int count = _parent.ViewModel.CameraItems.Count;

                lock (_mediaLock)
                {
                    // 补充创建缺失的视图和播放器
                    for (int i = _parent.MediaPlayers.Count; i < count; i++)
                    {
                        int index = i;
                        CreateOrUpdateVideoView(index);
                        CreateOrUpdateMediaPlayer(index);
                        // New cameras start flagged as high quality.
                        MediaPlayersHigh.Add(true);
                        _reTryCount.Add(0);
                    }
                }
                if (!_stuckDetectionInitialized)
                {
                    // The stuck timer is created once, together with the first batch of players.
                    SetupStuckDetection();
                    _stuckDetectionInitialized = true;
                }
            }

            #region   操作媒体
            /// <summary>
            /// Without reNew, an existing view is returned unchanged. With reNew, the old player is
            /// stopped and the old view is detached and disposed later on the UI thread. The new
            /// view is stored in the same slot with Tag set to the index, which
            /// ReplaceVideoViewInLayoutByTag searches for.
            /// </summary>
            private VideoView CreateOrUpdateVideoView(int index, bool reNew = false)
            {
                if (index < _parent.VideoViews.Count && !reNew)
                {
                    return _parent.VideoViews[index];
                }

                if (index < _parent.VideoViews.Count & reNew)
                {
                    var existingView = _parent.VideoViews[index];
                    try
                    {
                        // 安全停止原有播放
                        if (index < _parent.MediaPlayers.Count)
                        {
                            var oldPlayer = _parent.MediaPlayers[index];
                            if (oldPlayer != null)
                            {
                                try
                                {
                                    oldPlayer.Stop();
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }

                        // Dispose 放到 Dispatcher 队列里
                        Application.Current?.Dispatcher?.InvokeAsync(() =>
                        {
                            try
                            {
                                existingView.MediaPlayer = null;
                                existingView.Dispose();
                            }
                            catch (Exception ex)
                            {
                            }
                        });
                    }
                    catch (Exception)
                    {
                        // 忽略
                    }

                }

                var videoView = new VideoView
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Background = Brushes.Black,
                    Tag = index
                };
                // Replacing keeps the slot. Appending assumes index equals the current count,
                // which CreateMedia's ascending loop guarantees.
                if (index < _parent.VideoViews.Count)
                {
                    _parent.VideoViews[index] = videoView;
                }
                else
                {
                    _parent.VideoViews.Add(videoView);
                }

                return videoView;
            }

            /// <summary>
            /// Without reNew, an existing player is returned. Otherwise any old player is released
            /// first, and the new one is created from the index's factory instance: 16:9, muted,
            /// hardware decoding on, and VLC mouse handling off.
            /// </summary>
            private MediaPlayer CreateOrUpdateMediaPlayer(int index, bool reNew = false)
            {
                if (index < _parent.MediaPlayers.Count && !reNew)
                {
                    return _parent.MediaPlayers[index];
                }

                if (index < _parent.MediaPlayers.Count & reNew) 
                {
                    // 安全清理可能产生的游离原生媒体
                    SafeReleaseOldPlayer(index);
                }

                var mediaPlayer = _vlcSafe(index, false).CreateMediaPlayer();
                mediaPlayer.AspectRatio = "16:9";
                mediaPlayer.Mute = true;
                mediaPlayer.EnableHardwareDecoding = true;
                mediaPlayer.EnableMouseInput = false;
                // Handlers close over the index, so a replacement player at the same index reports
                // overlays and restarts for the same camera.
                SetupEventHandlers(mediaPlayer, index);

                if (index < _parent.MediaPlayers.Count)
                {
                    _parent.MediaPlayers[index] = mediaPlayer;
                }
                else
                {
                    _parent.MediaPlayers.Add(mediaPlayer);
                }

                return mediaPlayer;
            }

            /// <summary>
            /// 清理媒体解决问题泄露
            /// </summary>
            /// <param name="index"></param>
            private void SafeReleaseOldPlayer(int index)
            {
                // Clears the slot first so nothing else reaches the old player. It then removes
                // the stored handlers, stops playback and disposes the current media. The player
                // itself is disposed 200 ms later on the thread pool. The slot stays null until
                // the caller stores a replacement.
                if (index < 0 || index >= _parent.MediaPlayers.Count)
                    return;

                var oldPlayer = _parent.MediaPlayers[index];
                if (oldPlayer == null) return;

                try
                {
                    // 1) 取消本地持有
                    _parent.MediaPlayers[index] = null;

                    // 2) 移除状态相关事件（避免悬挂回调）
                    if (_playingHandlers.TryRemove(oldPlayer, out var ph))
                    {
                        try { oldPlayer.Playing -= ph; } catch { }
                    }
                    if (_endMediaHandlers.TryRemove(oldPlayer, out var eh))
                    {
                        try { oldPlayer.EndReached -= eh; } catch { }
                    }

                    // 3) 先停止播放（独立于资源释放的操作）
                    try { oldPlayer.Stop(); } catch { }

                    // 4) 尝试提前释放当前的 Media（如果存在）
                    //    说明：某些场景下底层仍然持有 Media 引用，提前释放能实测消除依赖图崩溃
                    try
                    {
                        if (oldPlayer.Media != null)
                        {
                            _vlcSafe(index, false).SafeDisposeMedia(oldPlayer.Media);
                        }
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                }
                finally
                {   
                    // 5) 把耗时 Dispose 放到线程池，减少 UI 停顿
                    Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(200).ConfigureAwait(false);
                            // 安全调用（封装里会捕获异常）
                            try { _vlcSafe(index, false).SafeDisposeMediaPlayer(oldPlayer); } catch (Exception ex) { }
                        }
                        catch { }
                    });
                }
            }
            #endregion
            #region  播放控制
            /// <summary>
            /// Starts the asynchronous play path without waiting for it. The semaphore inside still
            /// runs the requests one at a time.
            /// </summary>
            public void PlayMedia(int index, bool isHigh)
            {
                SafePlayMedia(index, isHigh, false);
            }

            // 播放媒体
            public async Task SafePlayMedia(int index, bool isHigh,bool isRepair)
            {
                // Every call to SafePlayMedia and RecreateAllMedia takes this one-slot gate, so
                // only one stream per page is ever started or rebuilt at a time. Tiles on a page
                // therefore start one after another, each waiting for the previous one's delays to
                // finish.
                await _playSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // An index past the camera list is ignored. If the URL is empty, it waits 10
                    // seconds while holding the gate and reads it once more; a second empty URL
                    // gives up.
                    if (_parent.ViewModel.CameraItems.Count <= index) return;

                    var rtspUrl = GetCurrentMrl(index);
                    if (string.IsNullOrEmpty(rtspUrl))
                    {
                        await Task.Delay(10000).ConfigureAwait(false);
                        Console.WriteLine($"索引 {index} 的 RTSP URL 为空");
                        rtspUrl = GetCurrentMrl(index);
                        if (string.IsNullOrEmpty(rtspUrl)) return;
                    }

                    var videoView = CreateOrUpdateVideoView(index);
                    var mediaPlayer = CreateOrUpdateMediaPlayer(index);

                    // 2. 如果播放器正在播放
                    // （等同于 VideoView.MediaPlayer，但这里直接用 mediaPlayer）
                    if(!isRepair)// 是否为修复
                    { 
                        // Outside repair, a player that is already playing is left alone if its
                        // quality flag matches. If the flag differs, the player is switched in
                        // place without a full restart.
                        try
                        { 
                            if (mediaPlayer != null && mediaPlayer.IsPlaying)
                            {
                                if (MediaPlayersHigh[index] == isHigh)
                                {
                                    // 同一分辨率，无需处理
                                    return;
                                }
                                // 高清切流畅（或反之） → 走平滑切换
                                SmoothSwitchQualityAsync(index, rtspUrl);
                                return;
                            }
                        }
                        catch
                        {
                            // 忽略
                        }
                    }
 

                    // 2. 快速状态检查
   
                        bool needRecreate = false;
                        try
                        {
                            // A null, stopped, failed or ended player is rebuilt. If the player is
                            // null, the State read below throws and the catch also marks it for
                            // rebuild.
                            if (mediaPlayer == null || !mediaPlayer.IsPlaying ||
                                mediaPlayer.State == VLCState.Error || mediaPlayer.State == VLCState.Ended)
                            {
                                needRecreate = true;
                            }

                            // 额外检查 NothingSpecial 状态
                            if (mediaPlayer.State == VLCState.NothingSpecial)
                            {
                                // A player that has never played stays in NothingSpecial and is
                                // reused. A freshly created player is therefore stopped and given
                                // new media instead of being recreated.
                                needRecreate = false; // 对于 NothingSpecial，可以安全地重用
                            }
                        }
                        catch
                        {
                            needRecreate = true;
                        }

                        if (needRecreate)
                        {
                            // 等待窗口句柄完全创建
                            await _dispatcher.InvokeAsync(() => WaitForLoadedAsync(videoView)).Task.ConfigureAwait(false);

                            // 脱离旧绑定
                            await _dispatcher.InvokeAsync(() => { videoView.MediaPlayer = null; }).Task.ConfigureAwait(false);

                            // 创建新播放器
                            mediaPlayer = CreateOrUpdateMediaPlayer(index,true);
                        }
                        else
                        {
                            // 安全停止
                            await _vlcSafe(index, false).SafeStopAsync(mediaPlayer).ConfigureAwait(false);
                            await Task.Delay(100).ConfigureAwait(false);
                        }

                        // 5. 创建新 Media（关键！）
                        Media newMedia;
                        try
                        {
                            if (!needRecreate)
                            {
                                // When the player is reused, its previous media is disposed before
                                // new media is created for it.
                                _vlcSafe(index, false).SafeDisposeMedia(mediaPlayer.Media);
                            }
                            newMedia =_vlcSafe(index, false).CreateMedia(rtspUrl);
                            if (newMedia == null)
                            {
                                Console.WriteLine($"创建 Media 失败 - 索引 {index}");
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("创建 Media 异常: " + ex.Message);
                            return;
                        }

                        // 6. 绑定视频显示层
                        await _dispatcher.InvokeAsync(() => WaitForLoadedAsync(videoView)).Task.ConfigureAwait(false);
                        // The player is bound to the view before playback starts. The 200 ms pause
                        // follows the binding and comes before play is called.
                        await _dispatcher.InvokeAsync(() => { videoView.MediaPlayer = mediaPlayer; }).Task.ConfigureAwait(false);
                        await Task.Delay(200).ConfigureAwait(false);

                        // 7. 安全播放（使用封装）
                        try
                        {
                            if (!await _vlcSafe(index, false).SafePlayAsync(mediaPlayer, newMedia))
                            {
                                Console.WriteLine($"播放启动失败 - 索引 {index}");
                                return;
                            }
                            // The quality flag changes only after a successful start. A failed
                            // start keeps the old flag, so the next PlayMedia does not treat the
                            // camera as already matching.
                            MediaPlayersHigh[index] = isHigh; // 记录当前播放的是高清还是低清
                            Console.WriteLine($"✅ 成功播放索引 {index} 的流: {rtspUrl}");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"播放异常 - 索引 {index}: {ex.Message}");
                        }
                }
                finally
                {
                    _playSemaphore.Release();
                }
            }


            // 封装等待 Loaded 的方法
            private Task WaitForLoadedAsync(FrameworkElement fe)
            {
                if (fe.IsLoaded)
                    return Task.CompletedTask;

                var tcs = new TaskCompletionSource<object>();
                RoutedEventHandler handler = null;
                handler = (s, e) =>
                {
                    fe.Loaded -= handler; // 只执行一次
                    tcs.SetResult(null);
                };

                fe.Loaded += handler;
                return tcs.Task;
            }


            /// <summary>
            /// IndexOf finds the player's slot so the matching factory instance is used. The pause
            /// calls are started without waiting, and a failure on one player is ignored.
            /// </summary>
            public void PauseAllPlayers()
            {
                foreach (var player in _parent.MediaPlayers)
                {
                    int index = _parent.MediaPlayers.IndexOf(player);
                    try { _vlcSafe(index, false).SafePauseAsync(player); } catch {  }
                }
            }

            /// <summary>
            /// Pauses by setting the playback rate to 0 instead of calling pause.
            /// </summary>
            public void PauseAllPlayersBySetRate()
            {
                foreach (var player in _parent.MediaPlayers)
                {
                    int index = _parent.MediaPlayers.IndexOf(player);
                    try { _vlcSafe(index, false).SafeSetRateAsync(player, 0.0f); } catch {  }
                }
            }

            /// <summary>
            /// Only players that have media and are not playing are resumed. If the play call
            /// throws synchronously, a rate of 1 is tried instead.
            /// </summary>
            public void ResumeAllPlayers()
            {
                foreach (var player in _parent.MediaPlayers)
                {
                    try
                    {
                        if (player.Media != null && !player.IsPlaying)
                        {
                            int index = _parent.MediaPlayers.IndexOf(player);
                            try { _vlcSafe(index, false).SafePlayAsync(player); } catch { try { _vlcSafe(index, false).SafeSetRateAsync(player, 1.0f); } catch { } }
                        }
                    }
                    catch { }
                }
            }
       
            /// <summary>
            /// Same resume rule as ResumeAllPlayers, limited to the focused camera or the visible
            /// page range. Indexes without a player are skipped.
            /// </summary>
            public void ResumeCurrentPagePlayers()
            {
                if (_parent.CurrentSplitCount == 1)
                {
                    int index = _parent.CurrentPage;
                    try { if (index < _parent.MediaPlayers.Count && _parent.MediaPlayers[index].Media != null && !_parent.MediaPlayers[index].IsPlaying) { try { _vlcSafe(index, false).SafePlayAsync(_parent.MediaPlayers[index]); } catch { try { _vlcSafe(index, false).SafeSetRateAsync(_parent.MediaPlayers[index], 1.0f); } catch { } } } } catch { }
                }
                else
                {
                    int startIndex = _parent.CurrentPage * _parent.CurrentSplitCount;
                    int endIndex = Math.Min(startIndex + _parent.CurrentSplitCount, _parent.ViewModel.CameraItems.Count);
                    for (int i = startIndex; i < endIndex; i++)
                    {
                        try { if (i < _parent.MediaPlayers.Count && _parent.MediaPlayers[i].Media != null && !_parent.MediaPlayers[i].IsPlaying) { try { _vlcSafe(i, false).SafePlayAsync(_parent.MediaPlayers[i]); } catch { try { _vlcSafe(i, false).SafeSetRateAsync(_parent.MediaPlayers[i], 1.0f); } catch { } } } } catch { }
                    }
                }
            }

            /// <summary>
            /// 静音选中的播放器
            /// </summary>
            /// <param name="cameraIndex"></param>
            public void MutingVideo(int cameraIndex)
            {
                // Only turns mute on; an already muted player and an out-of-range index are left
                // alone.
                if (cameraIndex >= _parent.MediaPlayers.Count || cameraIndex < 0) return;

                var mediaPlayer = _parent.MediaPlayers[cameraIndex];
                try { if (mediaPlayer.Mute == false) mediaPlayer.Mute = true;} catch { }
            }
            #endregion




            /// <summary>
            /// Playing clears the camera's status overlay, so "Changing" or "Error" disappears once
            /// video flows. Restart on end of stream is attached only when VideoType is not "vlc";
            /// in "vlc" mode the stuck timer handles recovery instead.
            /// </summary>
            private void SetupEventHandlers(MediaPlayer mediaPlayer, int index)
            {
                try
                {
                    // 为当前 mediaPlayer 创建闭包事件处理器
                    EventHandler<EventArgs> playingHandler = (s, e) =>
                    {
                        try
                        {
                            //清空面板遮罩
                            _parent.ClearDeviceOverlay(index);
                        }catch(Exception ex)
                        {

                        }
                    };

                    EventHandler<EventArgs> endMediaHandler = (s, e) =>
                    {
                        try
                        {
                            // Replays at the page-wide quality through the same gated play path as
                            // a normal start.
                            PlayMedia(index, _parent.IsChangeHigh);
                        }
                        catch (Exception ex) 
                        {
                        }
                    };
                    mediaPlayer.Playing += playingHandler;
                    //不启动 重播机制
                    if(AppConfig.VideoType!="vlc")
                        mediaPlayer.EndReached += endMediaHandler;

                    _playingHandlers[mediaPlayer] = playingHandler;

                }
                catch (Exception ex)
                {
                    Console.WriteLine("SetupEventHandlers 异常: " + ex.Message);
                }
            }

            /// <summary>
            /// Writes the camera name as a VLC marquee. The marquee is disabled, the text is
            /// cleared and set, and then the marquee is enabled and positioned.
            /// </summary>
            private void HandlePlaying(MediaPlayer mediaPlayer, int cameraIndex)
            {
                if (cameraIndex >= _parent.ViewModel.CameraItems.Count) return;

                var watermarkTxt = _parent.ViewModel.CameraItems[cameraIndex].CameraName;
                try
                {
                    mediaPlayer.SetMarqueeInt(VideoMarqueeOption.Enable, 0);
                    mediaPlayer.SetMarqueeString(VideoMarqueeOption.Text, "");
                    mediaPlayer.SetMarqueeString(VideoMarqueeOption.Text, watermarkTxt);
                    mediaPlayer.SetMarqueeInt(VideoMarqueeOption.Enable, 1);
                    mediaPlayer.SetMarqueeInt(VideoMarqueeOption.Position, 6);
                }
                catch
                {
                }

            }
            /// <summary>
            /// 视频卡死检测
            /// </summary>
            #region  设备卡顿检测机制

            private void SetupStuckDetection()
            {
                // 创建定时器，60秒检测一次
                _stuckTimer = new System.Timers.Timer(60000);
                // The timer fires every 60 s on thread-pool threads. The async handler returns at
                // its first await, so the flag below is what stops a new tick from starting a
                // second check while one is still running.
                _stuckTimer.Elapsed += async (s, e) =>
                {
                    //生成合盖批次
                    Recoverflag = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // Stuck checks run only in "vlc" mode. Other modes return before the busy flag
                    // is set.
                    if (AppConfig.VideoType != "vlc")
                    {
                        _parent.Logger.Info($"[SetupStuckDetection Log] " + Recoverflag + " 当前为ff模式不需要类似检测");
                        return;
                    }
                    if (_isCheckingRecovery)
                    {
                        _parent.Logger.Info($"[SetupStuckDetection Log] " + Recoverflag + " 上一个修复程序占用资源 无法进行恢复");
                        return;
                    }
                    _isCheckingRecovery = true;

                    try
                    {
                        _parent.Logger.Info($"[SetupStuckDetection Log] " + Recoverflag + $"  start*****************");

                        // 核心任务…
                        await CheckAndRecoveryPlaybacks();

                        _parent.Logger.Info($"[SetupStuckDetection Log] " + Recoverflag + $" end*****************");
                    }
                    catch
                    {
                   
                    }
                    finally
                    {
                        // ✅ 只释放标志位，不释放 SemaphoreSlim
                        _parent.Logger.Info($"[SetupStuckDetection Log] " + Recoverflag + $" 修复程序结束 释放资源");
                        _isCheckingRecovery = false;
                    }
                };
                _stuckTimer.AutoReset = true;
                _stuckTimer.Enabled = true;
            }

            /// <summary>
            /// Checks only the visible cameras, in order. In single mode page * 1 is the focused
            /// camera. A failed or thrown health check counts as a failure: the retry count rises,
            /// an error overlay is shown and recovery runs before the next camera.
            /// </summary>
            private async Task CheckAndRecoveryPlaybacks()
            {
                try
                {
                    // 计算当前页面的摄像头索引范围
                    int startIndex = _parent.CurrentPage * _parent.CurrentSplitCount;
                    int endIndex = Math.Min(startIndex + _parent.CurrentSplitCount, _parent.ViewModel.CameraItems.Count);

                    // 检查当前页面的每路视频
                    for (int i = startIndex; i < endIndex; i++)
                    {
                        int index = i;
                        UnitTest(index);
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  start");
                        // 确保有对应的播放器
                        if (i < _parent.MediaPlayers.Count)
                        {
                            var mediaPlayer = CreateOrUpdateMediaPlayer(index);
                            bool worked = false;
                            MediaHealthStatus healthResult = new();
                            try
                            {
                                // EnsurePlayingAsync decides health from the player and the
                                // camera's current URL. A missing result or an exception leaves
                                // worked false.
                                healthResult = await _vlcSafe(index, false).EnsurePlayingAsync(mediaPlayer, GetCurrentMrl(i), 500);
                                worked = healthResult.IsPlaying;
                                _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  MediaPlayer status is {worked}");
                            }
                            catch { }
                            // 检查播放器状态
                            if (worked == false)
                            {
                                // The count is raised before recovery, so the third consecutive
                                // failure reaches RecoveryPlayback with a value of 3 and goes
                                // straight to an address refresh.
                                _reTryCount[index] += 1;
                                ErrorDevice(index);
                                _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  检测到播放器卡顿，开始恢复 当前尝试次数{_reTryCount[index]}");
                                _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  播放器卡顿 原因{healthResult.Desc}");
                                await RecoveryPlayback(mediaPlayer, index).ConfigureAwait(false);
                                await Task.Delay(500).ConfigureAwait(false); // 短暂延迟
                            }
                            else
                            {
                                // One healthy check resets the streak.
                                _reTryCount[index] = 0;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("卡顿检测失败: " + ex.Message);
                }
            }


            /// <summary>
            /// Chooses a recovery step. No IP in the URL, or more than 2 failures in a row,
            /// refreshes the address. An answered ping reopens the stream, and if that fails,
            /// rebuilds the player. An unanswered ping also refreshes the address. Example: a
            /// camera that answers ping but fails to reopen goes to RecreateAllMedia about 1 s
            /// later.
            /// </summary>
            private async Task RecoveryPlayback(MediaPlayer mediaPlayer, int index)
            {
                // Recoveries are serialized on their own gate, which is separate from the play
                // gate that RecreateAllMedia takes. This avoids deadlock when recovery escalates to
                // a rebuild.
                await _playbackSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Stops when the index no longer matches a player or a camera item.
                    if (index < 0 || index >= _parent.MediaPlayers.Count || index >= _parent.ViewModel.CameraItems.Count) return;
                
                    var currentMrl = GetCurrentMrl(index);

                    var ip = _pingUtility.ExtractIpAddressFromUri(currentMrl);

                    if (string.IsNullOrEmpty(ip) || _reTryCount[index]>2)
                    {
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  尝试刷新地址");
                        await RefreshRTSPUrlAndPlay(index).ConfigureAwait(false);
                        return;
                    }

                    // 使用更合适的 Ping 超时（毫秒）
                    var pingResult = _pingUtility.Ping(ip, 500);

                    // A null ping result or any status other than Success counts as unreachable.
                    if (pingResult != null && IPStatus.Success== pingResult.Status)
                    {
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  尝试更换媒体");
                        await Task.Delay(200).ConfigureAwait(false);
                        if (!await _vlcSafe(index, false).RecoverIfStuckAsync(mediaPlayer, currentMrl, 1))
                        {
                            _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  更换媒体失败 准备进行重建");
                            await Task.Delay(1000).ConfigureAwait(false);
                            //需要进行重建
                            await RecreateAllMedia(index);
                            return;
                        }
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  更换媒体成功");
                        // A successful reopen clears the failure streak, so the next failure
                        // starts again at one.
                        _reTryCount[index] = 0;
                        return;
                    }
                    else
                    {
                        await RefreshRTSPUrlAndPlay(index).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("恢复播放失败: " + ex.Message);
                }
                finally
                {
                    _playbackSemaphore.Release();
                }
            }

            /// <summary>
            /// Asks the service to reactivate the device with a newly generated password. On
            /// ErrorCode "0" the returned Message becomes the camera's Host and the password is
            /// stored. The stream is then reopened and that camera's recording restarted. Two
            /// listed codes log the user out; any other code or any exception shows the offline
            /// overlay.
            /// </summary>
            private async Task RefreshRTSPUrlAndPlay(int index)
            {
                try
                {
                    string setPWD = SimplePasswordGenerator.GeneratePassword(10, false, false, true);
                    var content = new StringContent(
                        System.Text.Json.JsonSerializer.Serialize(
                            new { DeviceID = _parent.ViewModel.CameraItems[index].DeviceId, typ = "aspen", pwd = setPWD }
                        ),
                        System.Text.Encoding.UTF8,
                        "application/json"
                    );

                    // Only the response body is parsed; the status value from the call is not
                    // checked here.
                    var (status, responseString, _) = await AuthService.Instance.PostAsync("/Privira/BusinessAPI/V3.4/PC/ActivateDevice", content, "", "");
                    var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(responseString);
                    if (jsonObject["ErrorCode"].ToString() == "0")
                    {
                        var newUrl = jsonObject["Message"].ToString();
                        _parent.ViewModel.CameraItems[index].Host = newUrl;
                        _parent.ViewModel.CameraItems[index].RtspPwd = setPWD;
                        // The address is read after Host and RtspPwd are updated, so it reflects
                        // the new values.
                        var Mrl = GetCurrentMrl(index);
                        var player = CreateOrUpdateMediaPlayer(index, false);
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  刷新地址成功");
                        if (await _vlcSafe(index, false).RecoverIfStuckAsync(player, Mrl, 1))
                        {
                            _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  刷新地址成功 并且恢复播放");
                        }
                        else
                        {
                            _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  刷新地址成功 但是无法恢复播放");
                        }
                        // Recording restarts even when reopening the live view failed, so the
                        // recorder picks up the refreshed address.
                        _parent.RestartRecording(index);
                    }
                    else if (jsonObject["ErrorCode"].ToString() == "74016" || jsonObject["ErrorCode"].ToString() == "74015")
                    {
                       _parent.LoginOut();
                    }
                    else
                    {
                        _parent.ShowDeviceOverlay(index,PlayerStatus.Offline);
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  刷新RTSP地址失败:{jsonObject["Message"]}"); 
                    }
                }
                catch (Exception ex)
                {
                    _parent.ShowDeviceOverlay(index, PlayerStatus.Offline);
                    _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  刷新地址异常{ex.Message}");
                }
            }

            /// <summary>
            /// Rebuilds the player for one camera index under the same gate as SafePlayMedia. The
            /// existing view is kept, a new player is created with reNew, new media is bound and
            /// played, and the player is muted. The quality flag is set from the page-wide setting.
            /// </summary>
            public async Task RecreateAllMedia(int index)
            {
                await _playSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  重建开始");
                    // An index past the camera list or an empty URL ends the rebuild without
                    // creating a player.
                    if (_parent.ViewModel.CameraItems.Count <= index) return;

                    var rtspUrl = GetCurrentMrl(index);
                    if (string.IsNullOrEmpty(rtspUrl))
                    {
                        Console.WriteLine($"索引 {index} 的 RTSP URL 为空");
                        return;
                    }
                    var videoView = CreateOrUpdateVideoView(index);
                    var mediaPlayer = CreateOrUpdateMediaPlayer(index, true);
                    _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  重建播放器");     
                    //重置
                    // 5. 创建新 Media（关键！）
                    Media newMedia;
                    try
                    {
                        newMedia = _vlcSafe(index, false).CreateMedia(rtspUrl);
                        if (newMedia == null)
                        {
                            Console.WriteLine($"创建 Media 失败 - 索引 {index}");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  重建媒体异常{ex.Message}");
                        return;
                    }

                    // 6. 绑定视频显示层
                    await _dispatcher.InvokeAsync(() => WaitForLoadedAsync(videoView)).Task.ConfigureAwait(false);
                    await _dispatcher.InvokeAsync(() => { videoView.MediaPlayer = mediaPlayer; }).Task.ConfigureAwait(false);
                    await Task.Delay(200).ConfigureAwait(false);

                    // 7. 安全播放（使用封装）
                    try
                    {
                        if (!await _vlcSafe(index, false).SafePlayAsync(mediaPlayer, newMedia))
                        {
                            _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  重建失败");
                            return;
                        }
                        mediaPlayer.Mute = true;
                        // Records the page-wide quality, because GetCurrentMrl above chose the URL
                        // from that same setting.
                        MediaPlayersHigh[index] = _parent.IsChangeHigh;
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  重建成功");
                    }
                    catch (Exception ex)
                    {
                        _parent.Logger.Info($"[SetupStuckDetection Log] {Recoverflag} -- {index}  重建异常{ex.Message}");
                    }
                }finally { 
            
                    _playSemaphore.Release();
                }
            }

            /// <summary>
            /// Re-enables the timer that Unloaded disabled. It depends on CreateMedia having
            /// created the timer.
            /// </summary>
            public void RestartTimer()
            {
                if (_stuckTimer != null & !_stuckTimer.Enabled)
                {
                    _stuckTimer.Enabled = true;
                }
            }
            /// <summary>
            /// Disables the timer without disposing it, so RestartTimer can turn it back on.
            /// </summary>
            public void CleanTimer()
            {
                if (_stuckTimer != null && _stuckTimer.Enabled)
                {
                    _stuckTimer.Enabled = false;
                }
            }

            /// <summary>
            /// Marks the camera's tile with the error overlay; the player's Playing handler clears
            /// it once playback resumes.
            /// </summary>
            private async void ErrorDevice(int index)
            {
                _parent.ShowDeviceOverlay(index, PlayerStatus.Error);
            }

            /// <summary>
            /// 测试函数
            /// </summary>
            /// <param name="index"></param>

            private async void UnitTest(int index)
            {
                if (index == 9999)
                {
                    ErrorDevice(index);
                    var currentMrl = GetCurrentMrl(index);
                    var mediaPlayer = CreateOrUpdateMediaPlayer(index);
                    await _vlcSafe(index, false).RecoverIfStuckAsync(mediaPlayer, currentMrl, 1);
                }
            }

            /// <summary>
            /// Url1 when the page is set to high quality, Url2 otherwise. The index must be a valid
            /// camera item.
            /// </summary>
            public string GetCurrentMrl(int index)
            {
                return _parent.IsChangeHigh? _parent.ViewModel.CameraItems[index].Url1 : _parent.ViewModel.CameraItems[index].Url2;
            }

            /// <summary>
            /// Same as above but with the quality given directly; the focused-camera quality box
            /// uses it.
            /// </summary>
            public string GetCurrentMrl(int index,bool high)
            {
                return high? _parent.ViewModel.CameraItems[index].Url1 : _parent.ViewModel.CameraItems[index].Url2;
            }

            /// <summary>
            /// A URL ending with this suffix is treated as high quality. Every other URL counts as
            /// smooth.
            /// </summary>
            public bool GetQXByUrl(string url)
            {
                return url.EndsWith("live0.h265");//获取当前播放器高清 还是 流畅
            }

            /// <summary>
            /// Shows the "Changing" overlay, which the Playing handler clears. The quality flag is
            /// recorded from the URL before the switch runs, and the switch itself is not awaited.
            /// </summary>
            public void SmoothSwitchQualityAsync(int index, string mrl)
            {
                _parent.ShowDeviceOverlay(index, PlayerStatus.Changing);
                MediaPlayersHigh[index] = GetQXByUrl(mrl);
                _vlcSafe(index, false).SmoothSwitchQualityAsync(CreateOrUpdateMediaPlayer(index), mrl, 2, 250);
            }
            /// <summary>
            /// Queued at Background priority on the UI dispatcher. It then switches the focused
            /// camera, or every camera in the visible page range, to the URL for the page-wide
            /// quality.
            /// </summary>
            public void CurrentPageSmoothSwitchQualityAsync()
            {
                _dispatcher.BeginInvoke(() =>
                {
                    if (_parent.CurrentSplitCount == 1)
                    {
                        SmoothSwitchQualityAsync(_parent.CurrentPage, GetCurrentMrl(_parent.CurrentPage));
                    }
                    else
                    {
                        int startIndex = _parent.CurrentPage * _parent.CurrentSplitCount;
                        int endIndex = Math.Min(startIndex + _parent.CurrentSplitCount, _parent.ViewModel.CameraItems.Count);

                        for (int i = startIndex; i < endIndex; i++)
                        {
                            int index = i;
                            string rtspUrl = GetCurrentMrl(index);
                            SmoothSwitchQualityAsync(index, rtspUrl);
                        }
                    }
                }, DispatcherPriority.Background);
            }

            //释放媒体资源
            public void Dispose()
            {
                // Stops and disposes the timer and both gates, then unsubscribes, stops and
                // disposes each player and its media. The 150 ms wait per player is synchronous,
                // so for example 16 players block the caller for about 2.4 s. Views are disposed
                // last.
                try
                {
                    _stuckTimer?.Stop();
                    _stuckTimer?.Dispose();
                    _playSemaphore?.Dispose();
                    _playbackSemaphore?.Dispose();
                    // 清理所有资源
                    foreach (var mediaPlayer in _parent.MediaPlayers)
                    {
                        if (mediaPlayer != null)
                        {
                        
                            if (_playingHandlers.TryRemove(mediaPlayer, out var playingHandler))
                                mediaPlayer.Playing -= playingHandler;

                            if (_endMediaHandlers.TryRemove(mediaPlayer, out var endHandler))
                                mediaPlayer.EndReached -= endHandler;
                            try
                            {
                                mediaPlayer.Stop();
                                // 先短暂等待，确保 native 回调完成
                                try { Task.Delay(150).GetAwaiter().GetResult(); } catch { }

                                if (mediaPlayer.Media != null)
                                {
                                    mediaPlayer.Media?.Dispose();
                                }
                            }
                            catch { }
                            try { mediaPlayer.Dispose(); } catch { }
                        }
                    }

                    foreach (var videoView in _parent.VideoViews)
                    {
                        try { videoView.Dispose(); } catch { }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Creates a render monitor for the view, passing 5, and subscribes an empty handler to
            /// its status messages.
            /// </summary>
            public void AttachRenderMonitor(VideoView videoView)
            {
                var monitor = new RenderHealthMonitor(videoView, 5);
                monitor.RenderStatusChanged += msg =>
                {
                };
            }
            #endregion
        }
        /// <summary>
        /// Derives the page count from the split count and camera count, and pushes the page number
        /// and button states to the view model and controls.
        /// </summary>
        public class LivePageNavigationManager
        {
            private readonly LivePage _parent;
            public int TotalPages => _totalPages;

            private int _totalPages = 1;

            public LivePageNavigationManager(LivePage parent)
            {
                _parent = parent;
            }

            /// <summary>
            /// Single mode gives one page per camera, so zero cameras give 0 pages. Other modes
            /// round up, with a minimum of one page: 10 cameras at 4 per page give 3 pages, and 0
            /// cameras give 1.
            /// </summary>
            public void CalculateTotalPages()
            {
                if (_parent.CurrentSplitCount == 1)
                {
                    _totalPages = _parent.ViewModel.CameraItems.Count;
                }
                else
                {
                    int camCount = _parent.ViewModel.CameraItems.Count;
                    if (camCount == 0)
                    {
                        _totalPages = 1;
                    }
                    else
                    {
                        _totalPages = (int)Math.Ceiling((double)camCount / _parent.CurrentSplitCount);
                    }
                }
            }

            /// <summary>
            /// Recounts the pages first, then shows the page as 1-based. For example, page index 0
            /// of 3 shows "1/3" with Previous disabled and Next enabled.
            /// </summary>
            public void UpdatePageNavigation()
            {
                CalculateTotalPages();

                _parent.ViewModel.CurrentPage = _parent.CurrentPage + 1;
                _parent.ViewModel.TotalPages = _totalPages;

                _parent.PreviousPageButton.IsEnabled = _parent.CurrentPage > 0;
                _parent.NextPageButton.IsEnabled = _parent.CurrentPage < _totalPages - 1;
                _parent.PageInfoTextBlock.Text = $"{_parent.ViewModel.CurrentPage}/{_parent.ViewModel.TotalPages}";
            }

            public void PreviousPage() { }
            public void NextPage() { }
        }
        /// <summary>
        /// Records every camera continuously, either with one VLC recorder per camera or with
        /// ffmpeg streams. The choice comes from AppConfig.VideoType, read once in the constructor.
        /// </summary>
        public  class LivePageRecordingManager:IDisposable
        {
            private readonly Func<int, bool, ThreadSafeLibVlc> _vlcSafe;
            private readonly LivePageViewModel _viewModel;
            /// <summary>
            /// Active VLC recorders keyed by camera position. Access from the start loop, restarts
            /// and stop goes through a lock on this dictionary.
            /// </summary>
            private readonly Dictionary<int, Recorder> _recorders = new Dictionary<int, Recorder>();
            // Set under the _recorders lock when recording stops; no recorder starts after it.
            private bool _stopped;
            /// <summary>
            /// Manages ffmpeg processes run from the ffmpeg.exe beside the application, writing
            /// under the recording path.
            /// </summary>
            private readonly FfmpegRecorderManager _ffmpegRecorderManager;
            private readonly string _recordType ;

            /// <summary>
            /// A null factory is rejected. The ffmpeg manager is built even in VLC mode, because
            /// both modes are decided only at start time.
            /// </summary>
            public LivePageRecordingManager(LivePageViewModel viewModel,Func<int, bool, ThreadSafeLibVlc> vlcFactory)
            {
                _viewModel = viewModel;
                _recordType = AppConfig.VideoType;
                _vlcSafe = vlcFactory ?? throw new ArgumentNullException(nameof(vlcFactory));
                string ffmpegPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
                _ffmpegRecorderManager = new FfmpegRecorderManager(ffmpegPath, RecordingPathHelper.GetPath(), 10);
            }

            /// <summary>
            /// Starts every camera's recording in the configured mode without waiting for the
            /// recorders to open.
            /// </summary>
            public void StartRecording()
            {
                if (_recordType == "vlc")
                {
                    StartRecordingVLC();
                }
                else
                {
                    StartRecordingByFF();
                }
            }

            /// <summary>
            /// Restarts one camera's recording in the configured mode, so it picks up the camera's
            /// current URL.
            /// </summary>
            public async Task RestartRecording(int index) 
            {
                if (_recordType == "vlc")
                {
                    await RestartRecordingVLC(index);
                }
                else
                {
                    await RestartRecordingByFF(index);
                }
            }
            public void StopRecording()
            {
                if (_recordType == "vlc")
                {
                   StopRecordingVLC();
                }
                else
                {
                   StopRecordingByFF();
                }
            }
            /// <summary>
            /// Stopping is the only cleanup, and any exception from it is swallowed.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    StopRecording();
                }
                catch
                {
                }
            }
            #region  VLC的录制
            /// <summary>
            /// Runs on a background thread. RecordingQuality 1 records Url1 and anything else
            /// records Url2. The index is advanced even when a recorder fails to start, so
            /// dictionary keys stay equal to camera positions.
            /// </summary>
            public void StartRecordingVLC()
            {
                Task.Run(() =>
                {
                    var index = 0;
                    foreach (var camera in _viewModel.CameraItems)
                    {
                        var mrl = AppConfig.RecordingQuality == 1 ? camera.Url1 : camera.Url2;
                        try
                        {
                            // Each recorder gets its own LibVLC instance from the factory. The
                            // recorders start 100 ms apart on a background thread so they do not
                            // all open at once; a stop while they start ends the loop.
                            lock (_recorders)
                            {
                                if (_stopped) return;
                                _recorders[index] = new Recorder(_vlcSafe(index, false).CreateLibvlc(), mrl, camera.DeviceId, AppConfig.RecordingTimes, RecordingPathHelper.GetPath());
                                _recorders[index].Start();
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        index++;

                        System.Threading.Thread.Sleep(100);

                    }
                });
            }

            /// <summary>
            /// Waits for the camera's current recorder to stop outside the lock, then creates a new
            /// one with the factory flag set to true. If the index has no recorder, the lookup
            /// throws and the outer catch ends the restart with nothing started.
            /// </summary>
            public async Task RestartRecordingVLC(int index)
            {
                try
                {
                    await _recorders[index].StopAsync();
                    var camera = _viewModel.CameraItems[index];
                    var mrl = AppConfig.RecordingQuality == 1 ? camera.Url1 : camera.Url2;
                    try
                    {
                        lock (_recorders)
                        {
                            // A stop that arrived while the old recorder was shutting down
                            // prevents the new one from starting.
                            if (_stopped) return;
                            _recorders[index] = new Recorder(_vlcSafe(index, true).CreateLibvlc(), mrl, camera.DeviceId, AppConfig.RecordingTimes, RecordingPathHelper.GetPath());
                            _recorders[index].Start();
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
                catch (Exception ex)
                {
                }
            }

            /// <summary>
            /// Sets the stop flag under the same lock the start loop uses, so no recorder starts
            /// afterwards. Each existing recorder's stop is started without waiting for it.
            /// </summary>
            public void StopRecordingVLC()
            {
                lock (_recorders)
                {
                    _stopped = true;
                    foreach (var recorderKeyValue in _recorders)
                    { 
                        var recorder = recorderKeyValue.Value;
                        recorder.StopAsync();
                    }
                }
            }
            #endregion
            #region  FF的录制
            /// <summary>
            /// Starts the ffmpeg streams one after another, each awaited before the next.
            /// RecordingQuality 1 uses Urlff, anything else uses Url2, and the counter keeps stream
            /// ids equal to camera positions.
            /// </summary>
            public async void StartRecordingByFF()
            {
                int cnt = 0;
                foreach (var camera in _viewModel.CameraItems)
                {
                    var mrl = AppConfig.RecordingQuality == 1 ? camera.Urlff : camera.Url2;
                    try
                    {
                        await _ffmpegRecorderManager.StartStreamAsync(cnt, mrl, RecordingPathHelper.GetPath(), camera.DeviceId, "auto");
                    }
                    catch (Exception ex)
                    {
                    }
                    cnt++;
                }
            }

            /// <summary>
            /// Stops the camera's stream and starts it again with the camera's current URL.
            /// Exceptions from the stop are not caught here and reach the returned task; start
            /// failures are swallowed.
            /// </summary>
            public async Task RestartRecordingByFF(int index)
            {
                var ca = _viewModel.CameraItems[index];
                var reUrl = AppConfig.RecordingQuality == 1 ? ca.Urlff : ca.Url2;
                await _ffmpegRecorderManager.StopStreamAsync(index);
                try
                {
                    await _ffmpegRecorderManager.StartStreamAsync(index, reUrl, RecordingPathHelper.GetPath(), ca.DeviceId, "auto");
                }
                catch (Exception ex)
                {
                }
            }

            /// <summary>
            /// Ends all ffmpeg recording by disposing the manager that owns the streams.
            /// </summary>
            public void StopRecordingByFF() 
            {
                _ffmpegRecorderManager.Dispose();
            }
            #endregion
        }
        #endregion
    }
}
