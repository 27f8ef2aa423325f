using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalneRa.Services;
using GalneRa.Tools;
using Microsoft.Win32;

namespace GalneRa.Pages
{
    /// <summary>
    /// The recording folder, the space each camera's recordings take, the drive's free space, and
    /// the choice of another folder.
    /// </summary>
    public partial class StoragePage : Page
    {
        private readonly ILoggerService _logger;

        public StoragePage(ILoggerService logger)
        {
            _logger = logger;
            InitializeComponent();
            Refresh();
        }

        private void Refresh()
        {
            var path = RecordingPathHelper.GetPath();
            PathText.Text = path;
            PathText.ToolTip = path;
            // This is the free space of the drive at the folder's root, e.g. C:\ for any folder on
            // C:.
            FreeSpaceText.Text = $"磁盘可用空间：{FormatSize(new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace)}";

            // The list is rebuilt from nothing, so lines from the previous folder do not stay.
            UsageList.Items.Clear();
            foreach (var camera in GlobalData.Instance.CameraItems)
            {
                var folder = new DirectoryInfo(Path.Combine(path, camera.DeviceId));
                // A camera with no folder yet counts as 0 B; files in subfolders count too.
                long size = folder.Exists ? folder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
                UsageList.Items.Add($"{camera.CameraName}：{FormatSize(size)}");
            }
        }

        private static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // Divides by 1024 per unit and stops at TB: 1536 gives "1.5 KB", 1024 gives "1 KB",
            // and 2048 TB stays "2048 TB".
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return $"{size:0.##} {units[unit]}";
        }

        private void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { InitialDirectory = RecordingPathHelper.GetPath() };
            if (dialog.ShowDialog() == true)
            {
                AppConfig.RecordingPath = dialog.FolderName;
                _logger.Info($"[Storage] 录像位置改为 {dialog.FolderName}");
                // The sizes and free space are worked out again under the new folder.
                Refresh();
            }
        }
    }
}
