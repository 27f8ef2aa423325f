using System.Net.NetworkInformation;
using GalneRa.model;
using GalneRa.Services;
using GalneRa.Tools;
using LibVLCSharp.Shared;
using Xunit;

namespace GalneRa.Tests;

public class LiveTests
{
    // The recording options of App.CreateRecorderLibVLC, less the --rtsp-* ones: Debian's libvlc is
    // built without live555 and refuses them.
    private static readonly string[] RecorderOptions =
        { "--audio-time-stretch", "--avcodec-hw=none", "--drop-late-frames", "--skip-frames", "--network-caching=3000" };

    /// <summary>
    /// Waits until the recorder has written a few seconds, as a camera's stream would give them.
    /// </summary>
    private static async Task RecordAWhile(string folder)
    {
        // Polls for up to 150 × 100 ms = 15 s for the first non-empty file.
        for (int i = 0; i < 150 && !(Directory.Exists(folder) && Directory.GetFiles(folder).Any(f => new FileInfo(f).Length > 0)); i++)
            await Task.Delay(100);
        // A further 2.5 s, so the file holds more than the 1 s the duration check asks for.
        await Task.Delay(2500);
    }

    private static void AssertOneWholeRecording(string root, string deviceId)
    {
        var file = Assert.Single(Directory.GetFiles(Path.Combine(root, deviceId)));
        Assert.Matches(@"[0-9]{8}_[0-9]{6}\.mp4$", file);
        // Well short of a 10-minute segment, so the single file is the last one, closed on stop
        // and readable.
        Assert.InRange(TestMedia.Duration(file), 1.0, 12.0);

        // The playback page finds it under the day it started.
        TestSettings.Start($"{{\"RecordingPath\":\"{root}\"}}");
        // GetRecordings looks the file up by the date it was created on.
        Assert.Equal(file, Assert.Single(RecordingPathHelper.GetRecordings(deviceId, File.GetCreationTime(file).Date)).Path);
    }

    [Fact]
    public async Task Vlc_recorder_writes_a_whole_file_in_the_layout()
    {
        using var source = TestServer.Paced(TestMedia.ClipTs);
        var manager = new LibVLCRecordManager(() => Vlc.Create(RecorderOptions));
        var root = Temp.Dir();

        // With 10-minute segments, a few seconds of recording give exactly one file.
        var recorder = new Recorder(manager.GetInstanceForChannel(0, false).CreateLibvlc(), source.Url + "/live.ts", "dev1", 10, root);
        recorder.Start();
        await RecordAWhile(Path.Combine(root, "dev1"));
        await recorder.StopAsync();

        AssertOneWholeRecording(root, "dev1");
    }

    [Fact]
    public async Task Ffmpeg_recorder_writes_a_whole_file_in_the_layout_and_a_missing_ffmpeg_throws()
    {
        using var source = TestServer.Paced(TestMedia.ClipTs);
        var root = Temp.Dir();
        using var manager = new FfmpegRecorderManager("ffmpeg", root, 10);

        await manager.StartStreamAsync(0, source.Url + "/live.ts", root, "dev2", "auto");
        await RecordAWhile(Path.Combine(root, "dev2"));
        await manager.StopStreamAsync(0);

        AssertOneWholeRecording(root, "dev2");
        using var missing = new FfmpegRecorderManager(Path.Combine(root, "ffmpeg.exe"), root, 10);
        // A path to an ffmpeg that does not exist must throw from StartStreamAsync.
        await Assert.ThrowsAnyAsync<Exception>(() => missing.StartStreamAsync(0, source.Url, root, "dev3", "auto"));
    }

    [Fact]
    public void Recovery_pings_a_camera_with_an_address_and_refreshes_one_without()
    {
        var ping = new PingUtility();
        var camera = new CameraItem { DeviceId = "d1", Host = "127.0.0.1:554", RtspPwd = "1234567890" };

        var ip = ping.ExtractIpAddressFromUri(camera.Url2);
        Assert.Equal("127.0.0.1", ip);
        // The loopback address has to answer within 500 ms.
        Assert.Equal(IPStatus.Success, ping.Ping(ip, 500)!.Status);

        // No address yet, or a host name: recovery asks the server for a new address.
        Assert.Equal("", ping.ExtractIpAddressFromUri(new CameraItem().Url1));
        Assert.Equal("", ping.ExtractIpAddressFromUri("rtsp://camera.local/live0.h265"));
        // Pinging an empty address returns null rather than throwing.
        Assert.Null(ping.Ping("", 500));
    }

    [Fact]
    public async Task Stuck_check_sees_a_stopped_player_and_recovery_plays_it_again()
    {
        var vlc = new LibVLCManager(() => Vlc.Create("--network-caching=300")).GetInstanceForChannel(0, false);
        var player = vlc.CreateMediaPlayer();
        var mrl = TestMedia.Clip;

        Assert.True(await vlc.SafePlayAsync(player, vlc.CreateMedia(mrl)));
        var healthy = await vlc.EnsurePlayingAsync(player, mrl, 0);
        Assert.True(healthy.IsPlaying);
        Assert.Equal("Playing", healthy.Desc);

        await vlc.SafeStopAsync(player);
        Assert.False((await vlc.EnsurePlayingAsync(player, mrl, 0)).IsPlaying);
        // With an empty MRL the check still reports not playing.
        Assert.False((await vlc.EnsurePlayingAsync(player, "", 0)).IsPlaying);

        // Recovery plays the given MRL again. With an empty MRL it returns false and leaves the
        // player stopped.
        Assert.True(await vlc.RecoverIfStuckAsync(player, mrl, 1));
        Assert.True(player.IsPlaying);
        Assert.False(await vlc.RecoverIfStuckAsync(player, "", 1));
        Assert.Equal(VLCState.Stopped, player.State);

        vlc.SafeDisposeMediaPlayer(player);
        // Disposing the last player brings the count back to zero.
        Assert.Equal(0, vlc.ActivePlayerCount);
    }
}
