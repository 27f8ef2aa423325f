using GalneRa.Tools;
using LibVLCSharp.Shared;
using Xunit;

namespace GalneRa.Tests;

public class PlaybackTests
{
    [Fact]
    public void A_cameras_day_lists_its_recordings_by_start_time()
    {
        var root = Temp.Dir();
        TestSettings.Start($"{{\"RecordingPath\":\"{root}\"}}");
        var folder = Path.Combine(root, "dev1");
        Directory.CreateDirectory(folder);
        // Only yyyyMMdd_HHmmss.mp4 names of the asked day count. The 13th's file, the malformed
        // time and the .txt are left out.
        foreach (var name in new[] { "20261214_101500.mp4", "20261214_090000.mp4", "20261213_235959.mp4", "20261214_notatime.mp4", "20261214_120000.txt" })
            File.WriteAllText(Path.Combine(folder, name), "");
        Directory.CreateDirectory(Path.Combine(root, "dev2"));
        File.WriteAllText(Path.Combine(root, "dev2", "20261214_080000.mp4"), "");

        var recordings = RecordingPathHelper.GetRecordings("dev1", new DateTime(2026, 12, 14));

        // Sorted by start time, not by write order, and shown as HH:mm:ss.
        Assert.Equal(new[] { "09:00:00", "10:15:00" }, recordings.Select(r => r.ToString()));
        Assert.Equal(Path.Combine(folder, "20261214_090000.mp4"), recordings[0].Path);
        Assert.Empty(RecordingPathHelper.GetRecordings("dev1", new DateTime(2026, 12, 12)));
        // A device with no folder gives an empty list rather than throwing.
        Assert.Empty(RecordingPathHelper.GetRecordings("dev9", new DateTime(2026, 12, 14)));
    }

    [Fact]
    public async Task A_recording_plays_pauses_speeds_up_and_steps_a_frame()
    {
        var vlc = new LibVLCBackManager(() => Vlc.Create("--file-caching=500", "--no-drop-late-frames", "--no-skip-frames"))
            .GetInstanceForChannel(0, false);
        var player = vlc.CreateMediaPlayer();

        Assert.True(await vlc.SafePlayAsync(player, vlc.CreateLocalFileMedia(TestMedia.Clip)));
        Assert.True(await vlc.SafeSetRateAsync(player, 2f));
        Assert.Equal(2f, player.Rate);

        Assert.True(await vlc.SafePauseAsync(player));
        // Pause takes effect asynchronously, so the test waits for Paused before stepping.
        await WaitFor(() => player.State == VLCState.Paused);
        Assert.True(await vlc.SafeNextFrameAsync(player));
        Assert.Equal(VLCState.Paused, player.State);

        Assert.True(await vlc.SafeMuteAsync(player, true));
        Assert.True(await vlc.SafePlayAsync(player));
        Assert.True(player.IsPlaying);

        vlc.SafeDisposeMediaPlayer(player);
        Assert.Equal(0, vlc.ActivePlayerCount);
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Checks up to 50 times, 100 ms apart, about 5 s, then asserts once more.
        for (int i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
