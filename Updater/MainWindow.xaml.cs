/*
 * Downloads and opens a new version of a program from a WPF window. The constructor reads a
 * download URL, a version string and the main process id from the command line. On Loaded,
 * StartUpdateAsync waits for that process to end, streams the file into the temp folder while
 * showing progress, opens it and shuts down. DownloadNewVersion sets _appPath and StartNewVersion
 * opens it, so the download must finish first. Two more helpers back up named files and extract a
 * zip over the working directory.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;

namespace Updater;

public partial class MainWindow
{
    private string? _downLoadUrl;
    private string? _latestVersion;
    private int _mainProcessId;
    private string? _appName;
    private string? _appPath;

    public MainWindow()
    {
        InitializeComponent();
        GetCommandLineArgs();
        Loaded += async (s, e) => await StartUpdateAsync();
    }

    private void GetCommandLineArgs()
    {
        try
        {
            var args = Environment.GetCommandLineArgs();
            // Index 0 is the program path, so three arguments are needed; with fewer, the fields
            // stay null or zero and the empty URL later fails in new Uri, ending the update with
            // exit code 1.
            if (args.Length >= 4)
            {
                _downLoadUrl = args[1];
                _latestVersion = args[2];
                _mainProcessId = int.Parse(args[3]);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("更新失败: " + ex.Message);
        }
    }

    private async Task StartUpdateAsync()
    {
        try
        {
            StatusText.Text = "等待主程序关闭...";
            // Waiting first means the old process has had a chance to release its files before the
            // new version starts.
            await WaitForMainProcessToExit();

            StatusText.Text = "下载新版本...";
            await DownloadNewVersion();

            StatusText.Text = "启动新版本...";
            StartNewVersion();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show("更新失败: " + _downLoadUrl);
            Application.Current.Shutdown(1);
        }
    }

    private async Task WaitForMainProcessToExit()
    {
        try
        {
            using var process = Process.GetProcessById(_mainProcessId);
            // Waits at most ten seconds, then continues whether or not the process has exited.
            await Task.Run(() => process.WaitForExit(10000));
        }
        catch
        {
            // 进程已经关闭
        }
    }

    private async Task<string> DownloadNewVersion()
    {
        var url = _downLoadUrl ?? "";
        var uri = new Uri(url);
        // A URL path ending in "/files/Setup.exe" gives "Setup.exe", which is saved under the temp
        // folder.
        _appName = Path.GetFileName(uri.AbsolutePath);

        var tempPath = Path.GetTempPath();
        _appPath = Path.Combine(tempPath, _appName ?? "");

        using var client = new HttpClient();
        client.Timeout = TimeSpan.FromMinutes(10);
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // When the server sends no length, the value is -1 and the progress display is skipped.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        var bytesRead = 0L;
        var buffer = new byte[8192];
        using var contentStream = await response.Content.ReadAsStreamAsync();
        using var fileStream = new FileStream(_appPath, FileMode.Create, FileAccess.Write);
        while (true)
        {
            var bytesReadThisTime = await contentStream.ReadAsync(buffer);
            if (bytesReadThisTime == 0)
                break;
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesReadThisTime));
            bytesRead += bytesReadThisTime;

            // 更新进度
            if (totalBytes > 0)
            {
                // Because the awaits resume on the UI context, the controls can be set here
                // directly; 4096 of 8192 bytes shows "50.0%".
                var progressPercentage = (double)bytesRead / totalBytes * 100;
                DownloadProgress.Value = progressPercentage;
                ProgressText.Text = $"{progressPercentage:F1}%";
            }
        }

        return _appPath;
    }

    /// <summary>
    /// 备份当前版本
    /// </summary>
    private void BackupCurrentVersion()
    {
        // 备份文件夹
        var backupFolder = Path.Combine(
            Directory.GetCurrentDirectory(),
            "Backup",
            "v"
        );
        // Clearing the old backup first matters because File.Copy without overwrite throws if the
        // destination file already exists.
        if (Directory.Exists(backupFolder))
            Directory.Delete(backupFolder, true);
        Directory.CreateDirectory(backupFolder);

        // 复制核心文件
        var filesToBackup = new[] { "YourApp.exe", "YourApp.dll" }; // 根据你的应用调整
        foreach (var file in filesToBackup)
        {
            // These bare names resolve against the current directory.
            if (File.Exists(file))
            {
                var destPath = Path.Combine(backupFolder, file);
                File.Copy(file, destPath);
            }
        }
    }

    /// <summary>
    /// 安装新版本
    /// </summary>
    private void InstallNewVersion(string zipFilePath)
    {
        var currentVersionPath = Directory.GetCurrentDirectory();

        // 解压覆盖
        ZipFile.ExtractToDirectory(zipFilePath, currentVersionPath, true);

        // 清理临时文件
        File.Delete(zipFilePath);
    }

    /// <summary>
    /// 启动新版本
    /// </summary>
    private void StartNewVersion()
    {
        // UseShellExecute lets the shell open the downloaded file through its file association.
        Process.Start(new ProcessStartInfo
        {
            FileName = _appPath,
            UseShellExecute = true
        });
    }
}
