using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalneRa.Services;
using GalneRa.Tools;

namespace GalneRa.Pages
{
    /// <summary>
    /// The recording settings the live page reads when it is created, and the log upload.
    /// </summary>
    public partial class SettingsPage : Page
    {
        private readonly ILoggerService _logger;

        public SettingsPage(ILoggerService logger)
        {
            _logger = logger;
            InitializeComponent();
            Select(VideoTypeComboBox, AppConfig.VideoType);
            // Any quality other than 1 shows as the "0" item.
            Select(QualityComboBox, AppConfig.RecordingQuality == 1 ? "1" : "0");
            RecordingTimesBox.Text = AppConfig.RecordingTimes.ToString();
        }

        private static void Select(ComboBox comboBox, string tag)
        {
            // Picks the first item with the tag; when none has it, the box is left with no
            // selection.
            comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag);
        }

        private static string SelectedTag(ComboBox comboBox) => (string)((ComboBoxItem)comboBox.SelectedItem).Tag;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Only a whole number of minutes above 0 is accepted; on a bad value none of the three
            // settings is written.
            if (!int.TryParse(RecordingTimesBox.Text, out var minutes) || minutes <= 0)
            {
                SaveHint.Text = "分段时长须为大于 0 的整数分钟";
                return;
            }
            // Each assignment rewrites usersettings.json on its own, so saving writes the file
            // three times.
            AppConfig.VideoType = SelectedTag(VideoTypeComboBox);
            AppConfig.RecordingQuality = int.Parse(SelectedTag(QualityComboBox));
            AppConfig.RecordingTimes = minutes;
            _logger.Info($"[Settings] 录像方式 {AppConfig.VideoType}，画质 {AppConfig.RecordingQuality}，分段 {minutes} 分钟");
            SaveHint.Text = "已保存，下次登录、实时预览重新打开时生效。";
        }

        private async void UploadLog_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // The button stays off until the upload ends, so it cannot be started twice.
            button.IsEnabled = false;
            UploadHint.Text = "正在上传今日日志...";
            _logger.Info("[Settings] 上传今日日志");
            await new S3DirectUploader().UploadFileAsync();
            UploadHint.Text = "上传已结束";
            button.IsEnabled = true;
        }
    }
}
