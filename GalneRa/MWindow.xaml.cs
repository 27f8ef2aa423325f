using GalneRa.Controls;
using GalneRa.Pages;
using GalneRa.Services;
using GalneRa.Tools;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace GalneRa
{
    /// <summary>
    /// The main window: loads the cameras of the user's areas, then shows the live page, which is
    /// cached so its players and recorders live on while another page is shown.
    /// </summary>
    public partial class MWindow : Window
    {
        private readonly ILoggerService _logger;
        private readonly TabPageManager _tabPageManager;
        private bool _loggingOut = false;

        public string Username { get; set; }

        /// <summary>
        /// The ids of the areas where the user is master, set by LoginWindow before Show.
        /// </summary>
        public List<string> DefenseAreaList { get; set; }

        public MWindow(ILoggerService logger)
        {
            InitializeComponent();
            _logger = logger;
            _tabPageManager = new TabPageManager(MainTabControl);
            TabNavigationService.TabChangeRequested += OnTabChangeRequested;
            Loaded += MWindow_Loaded;
        }

        private async void MWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UserNameText.Text = Username;

            // The live page copies GlobalData's cameras on its first load, so they are read first.
            _logger.Info($"[{DateTime.Now:HH:mm:ss}] 加载设备");
            await CameraService.LoadAsync(DefenseAreaList);
            _logger.Info($"[{DateTime.Now:HH:mm:ss}] 在线设备 {GlobalData.Instance.CameraItems.Count} 个，离线 {GlobalData.Instance.CameraItemsOut.Count} 个");

            LoadingText.Visibility = Visibility.Collapsed;
            MenuBar.IsEnabled = true;
            _tabPageManager.ShowAndLoadTab(LiveTab, typeof(LivePage), true);
        }

        private void LiveMenu_Click(object sender, RoutedEventArgs e) => _tabPageManager.ShowAndLoadTab(LiveTab, typeof(LivePage), true);

        private void PlaybackMenu_Click(object sender, RoutedEventArgs e) => _tabPageManager.ShowAndLoadTab(PlaybackTab, typeof(PlaybackPage));

        private void StorageMenu_Click(object sender, RoutedEventArgs e) => _tabPageManager.ShowAndLoadTab(StorageTab, typeof(StoragePage));

        private void SettingsMenu_Click(object sender, RoutedEventArgs e) => _tabPageManager.ShowAndLoadTab(SettingsTab, typeof(SettingsPage));

        private void OnTabChangeRequested(string tabName)
        {
            switch (tabName)
            {
                case "Playback":
                    _tabPageManager.ShowAndLoadTab(PlaybackTab, typeof(PlaybackPage));
                    break;
                case "ToggleMenu":
                    // The live page's full screen hides the menu and its next request shows it.
                    MenuBar.Visibility = MenuBar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                    break;
                case "Logout":
                    Logout();
                    break;
            }
        }

        private void MWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _tabPageManager.GetCurrentPage() is IEscHandler escHandler)
            {
                escHandler.OnEscPressed();
                e.Handled = true;
            }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var messageBox = new PriviraMessageBox { Title = "退出登录", Message = "确定要退出登录吗？" };
            // The control sets DialogResult on its host, which WPF allows only under ShowDialog.
            var dialog = new Window
            {
                Title = "退出登录",
                Content = messageBox,
                Owner = this,
                Width = 360,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            if (dialog.ShowDialog() == true)
            {
                Logout();
            }
        }

        private void Logout()
        {
            _logger.Info($"[{DateTime.Now:HH:mm:ss}] 退出登录");
            _loggingOut = true;
            // Disposing the live page stops its players and recorders.
            _tabPageManager.DestroyCache();

            var loginWindow = App.ServiceProvider.GetRequiredService<LoginWindow>();
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            TabNavigationService.TabChangeRequested -= OnTabChangeRequested;
            _tabPageManager.DestroyCache();
            base.OnClosed(e);
            if (!_loggingOut)
            {
                Application.Current.Shutdown();
            }
        }
    }
}
