/*
 * Runs one LibVLC media player per channel index, each optionally shown in a WPF VideoView, and
 * works to keep each channel playing its stream. Parallel lists share that index: the player, its
 * view, its current MRL, its high flag and the UTC time of its last playback heartbeat, guarded by
 * _locker. PlayAsync, StopAsync and the player swap inside ForceRebuildPlayerAsync pass through
 * one gate shared by all channels, and rebuilds pass through a second gate one at a time. A timer
 * watchdog and the players' own events detect errors, ended streams, stalled heartbeats and
 * channels that stopped while still holding an MRL, and answer with a stop-and-replay or a full
 * rebuild.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GalneRa.Tools
{
    public class SafeMediaController : IDisposable
    {
        private readonly LibVLC _libVLC;
        private readonly LibVLCRecorder _recorder; // 全局对象，需谨慎操作
        private readonly List<MediaPlayer> _mediaPlayers;
        private readonly List<VideoView> _videoViews;
        private readonly List<string> _currentMrls;
        /// <summary>
        /// Per-channel flag that recovery and rebuild pass back into PlayAsync; new slots default
        /// to true.
        /// </summary>
        private readonly List<bool> _isHigh;
        /// <summary>
        /// Guards the per-channel lists, which UI callers, the watchdog timer thread and LibVLC
        /// event threads all touch.
        /// </summary>
        private readonly object _locker = new object();

        // 单通道操作串行信号量（确保对单通道的 Stop/SwitchMrl/ForceRebuild 串行）
        private readonly SemaphoreSlim _playSemaphore = new SemaphoreSlim(1, 1);
        // 全局重建串行（防止同时多个重建）
        private readonly SemaphoreSlim _rebuildSemaphore = new SemaphoreSlim(1, 1);

        // cancellation for background tasks
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        // watchdog
        private System.Timers.Timer _watchdogTimer;
        /// <summary>
        /// Milliseconds between watchdog ticks; 15000 by default.
        /// </summary>
        private readonly int _watchdogIntervalMs;
        private readonly int _stuckThresholdSeconds; // 超过这个时间没心跳视为疑似卡住
        /// <summary>
        /// UTC heartbeat per channel, refreshed by TimeChanged and when playback starts;
        /// DateTime.MinValue means none yet.
        /// </summary>
        private readonly List<DateTime> _lastTimeUpdates;

        // lifecycle
        private bool _disposed = false;

        // 构造器
        public SafeMediaController(LibVLC libVLC, LibVLCRecorder recorder, List<MediaPlayer> mediaPlayers, List<VideoView> videoViews, int watchdogIntervalMs = 15000, int stuckThresholdSeconds = 60)
        {
            // Only libVLC is required; recorder may be null, and null lists become empty ones so
            // channels can still be added later.
            _libVLC = libVLC ?? throw new ArgumentNullException(nameof(libVLC));
            _recorder = recorder;
            _mediaPlayers = mediaPlayers ?? new List<MediaPlayer>();
            _videoViews = videoViews ?? new List<VideoView>();
            _watchdogIntervalMs = watchdogIntervalMs;
            _stuckThresholdSeconds = stuckThresholdSeconds;

            // Helper lists take the longer length: with 4 players and 6 views each gets 6 entries,
            // MRLs null, flags true, heartbeats MinValue.
            int count = Math.Max(_mediaPlayers.Count, _videoViews.Count);
            _currentMrls = Enumerable.Repeat<string>(null, count).ToList();
            _isHigh = Enumerable.Repeat(true, count).ToList();
            _lastTimeUpdates = Enumerable.Repeat(DateTime.MinValue, count).ToList();

            // 注册播放器事件
            AttachEventHandlersToPlayers();

            // 启动 watchdog
            StartWatchdog();
        }
        // 将播放器绑定到 VideoView（确保视图是可见的后再调用）
        public void AttachVideoView(int index)
        {
            // An index outside either list is ignored without error; the binding itself is queued
            // with BeginInvoke and happens after this method returns.
            if (index < 0 || index >= _videoViews.Count || index >= _mediaPlayers.Count) return;
            var view = _videoViews[index];
            var player = _mediaPlayers[index];
            view.Dispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    // 先解绑再绑定，减少视觉状态问题
                    view.MediaPlayer = null;
                    view.MediaPlayer = player;
                }
                catch { }
            }));
        }

        // 解绑所有 view（停止播放前先解绑）
        public void DetachAllVideoViews()
        {
            // Each unbinding is only queued on its view's dispatcher; nothing waits for it to run.
            foreach (var v in _videoViews)
            {
                try
                {
                    v.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        try { v.MediaPlayer = null; } catch { }
                    }));
                }
                catch { }
            }
        }

        // ========== 播放控制 ==========

        // 播放/切换当前通道 index 到 mrl（对单通道串行化）
        public async Task PlayAsync(int index, string mrl, bool high = true)
        {
            // The index must already exist in _mediaPlayers, so EnsureMediaPlayer below can only
            // fill a slot left null, never add one.
            if (index < 0) return;
            if (index >= _mediaPlayers.Count) return;
            if (_disposed) return;

            // Cancellation by Dispose throws here, before the try, so it reaches the caller and
            // the finally never releases a slot that was not taken.
            await _playSemaphore.WaitAsync(_cts.Token).ConfigureAwait(false);
            try
            {
                EnsureListCapacity(index);

                // MRL and flag are stored before any attempt, so the watchdog and rebuild replay
                // this stream even if creating the media below fails.
                _currentMrls[index] = mrl;
                _isHigh[index] = high;

                // 确保播放器存在（如果不存在则创建）
                var player = EnsureMediaPlayer(index);

                // 在 UI 线程把视图绑定到播放器（VideoView.MediaPlayer 必须设置在 UI 线程）
                var view = index < _videoViews.Count ? _videoViews[index] : null;
                if (view != null)
                {
                    // Awaited so the view is bound on the UI thread before playback starts.
                    await view.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            view.MediaPlayer = player;
                        }
                        catch { }
                    });
                }

                // 停止当前播放（若正在播放），带短超时捕获异常
                try
                {
                    // The 80 ms pause after Stop gives the player time to release the old stream
                    // before the new one starts.
                    if (player.IsPlaying)
                    {
                        player.Stop();
                        // 给 stop 一点时间把资源释放
                        await Task.Delay(80).ConfigureAwait(false);
                    }
                }
                catch { /* 忽略 stop 时的异常 */ }

                // 创建 Media（可在后台线程） — 兜底使用 TCP (可按需更改)
                Media media = null;
                try
                {
                    // The options force RTSP over TCP and set a 300 ms network cache for this
                    // media.
                    media = new Media(_libVLC, mrl, FromType.FromLocation);
                    media.AddOption(":rtsp-tcp");
                    media.AddOption(":network-caching=300");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Create Media failed idx={index} ex={ex.Message}");
                    media?.Dispose();
                    // Returning inside the try still runs the finally, so the gate is released.
                    return;
                }

                // Play on a background thread (don't block UI)
                await Task.Run(() =>
                {
                    try
                    {
                        // The heartbeat is set on play because the watchdog judges a playing
                        // channel by it; left at MinValue, the next tick would find it centuries
                        // old and call the channel stuck.
                        player.Play(media);
                        // set last time optimistic
                        lock (_locker) _lastTimeUpdates[index] = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Play error idx={index} ex={ex.Message}");
                    }
                }).ConfigureAwait(false);
                // The player holds its own reference to the media it plays.
                media.Dispose();
            }
            catch (OperationCanceledException) { }
            finally
            {
                try { _playSemaphore.Release(); } catch { }
            }
        }

        // 停止某个通道（对单通道串行）
        public async Task StopAsync(int index)
        {
            if (index < 0) return;
            if (index >= _mediaPlayers.Count) return;
            if (_disposed) return;

            // Unlike PlayAsync this wait takes no token, so Dispose does not cancel it.
            await _playSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // Stopping and clearing the MRL under one lock means a watchdog that sees
                        // this player not playing then reads a null MRL, so it does not restart a
                        // channel that was meant to stop.
                        var p = _mediaPlayers[index];
                        lock (_locker)
                        {
                            try { if (p.IsPlaying) p.Stop(); } catch { }
                            // A stopped channel has no stream left for the watchdog to restart.
                            if (index < _currentMrls.Count) _currentMrls[index] = null;
                        }
                    }
                    catch { }
                }).ConfigureAwait(false);
            }
            finally
            {
                try { _playSemaphore.Release(); } catch { }
            }
        }

        // SwitchStream: 子/主码流切换（等价于 PlayAsync）
        public async Task SwitchStreamAsync(int index, string newMrl, bool high)
        {
            if (index < 0) return;
            if (_disposed) return;

            // 如果目标 MRL 等同于当前，直接跳过切换
            var cur = SafeGetCurrentMrl(index);
            // The replay is skipped only when both the MRL, ignoring case, and the quality flag
            // match what the channel already has.
            if (string.Equals(cur, newMrl, StringComparison.OrdinalIgnoreCase) && _isHigh[index] == high) return;

            // The switch goes through the same gate and steps as any other play.
            await PlayAsync(index, newMrl, high).ConfigureAwait(false);
        }

        // 强制重建播放器（平滑）
        public async Task ForceRebuildPlayerAsync(int index)
        {
            if (index < 0) return;
            if (_disposed) return;

            // One rebuild at a time across all channels; a second error or watchdog request waits
            // here and then rebuilds again.
            await _rebuildSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // This also pads _videoViews with null, so the view lookup below can yield null.
                EnsureListCapacity(index);

                // The swap holds the play gate, so no play or stop uses the old player while it is
                // disposed, and none makes a player of its own in the gap. The replay below takes
                // the gate itself.
                await _playSemaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    // 先把 view 解绑（UI）
                    var view = index < _videoViews.Count ? _videoViews[index] : null;
                    if (view != null)
                    {
                        // The view is unbound on the UI thread before the old player is disposed.
                        await view.Dispatcher.InvokeAsync(() =>
                        {
                            try { view.MediaPlayer = null; } catch { }
                        });
                    }

                    // remove old player from list (under lock)
                    MediaPlayer oldPlayer = null;
                    // Nulling the slot under the lock makes the watchdog skip this channel until
                    // the new player is registered.
                    lock (_locker)
                    {
                        if (index < _mediaPlayers.Count)
                        {
                            oldPlayer = _mediaPlayers[index];
                            _mediaPlayers[index] = null;
                        }
                    }

                    // stop & dispose old player safely
                    try
                    {
                        if (oldPlayer != null)
                        {
                            try { if (oldPlayer.IsPlaying) oldPlayer.Stop(); } catch { }
                            try
                            {
                                oldPlayer.Dispose();
                            }
                            catch { }
                        }
                    }
                    catch { }

                    // create a new player and attach events
                    var newPlayer = new MediaPlayer(_libVLC);
                    // Same settings as EnsureMediaPlayer, so a rebuilt player behaves like one
                    // made the first time.
                    newPlayer.EnableHardwareDecoding = true;
                    newPlayer.EnableMouseInput = false;
                    // The handlers capture this index; the old player's handlers go away with the
                    // disposed player.
                    AttachPlayerEvents(newPlayer, index);   // 必须在这里注册！

                    // register new player
                    lock (_locker)
                    {
                        if (index < _mediaPlayers.Count)
                            _mediaPlayers[index] = newPlayer;
                        else
                        {
                            while (_mediaPlayers.Count <= index)
                                _mediaPlayers.Add(null);
                            _mediaPlayers[index] = newPlayer;
                        }
                    }

                    // attach view (UI)
                    if (view != null)
                    {
                        await view.Dispatcher.InvokeAsync(() =>
                        {
                            try { view.MediaPlayer = newPlayer; } catch { }
                        });
                    }
                }
                finally
                {
                    // The play gate is released before the replay because PlayAsync waits on the
                    // same non-reentrant semaphore and would otherwise block forever.
                    try { _playSemaphore.Release(); } catch { }
                }

                // 如果存在原先 MRL，重放
                var mrl = SafeGetCurrentMrl(index);
                if (!string.IsNullOrEmpty(mrl))
                {
                    await PlayAsync(index, mrl, _isHigh[index]).ConfigureAwait(false);
                }
            }
            finally
            {
                try { _rebuildSemaphore.Release(); } catch { }
            }
        }

        // ========== Watchdog & Smart Recovery ==========
        private void StartWatchdog()
        {
            // Elapsed runs on a thread-pool thread, and AutoReset fires every interval whether or
            // not the previous tick has finished.
            _watchdogTimer = new System.Timers.Timer(_watchdogIntervalMs);
            _watchdogTimer.Elapsed += async (s, e) =>
            {
                // 已取消则跳过
                if (_cts.IsCancellationRequested) return;
                await WatchdogTickAsync();
            };
            _watchdogTimer.AutoReset = true;

            _watchdogTimer.Start();
        }
        private async Task WatchdogTickAsync()
        {
            // Bounded by both lists, so no player is read without a matching MRL entry.
            int max = Math.Min(_mediaPlayers.Count, _currentMrls.Count);
            for (int i = 0; i < max; i++)
            {
                try
                {
                    var p = _mediaPlayers[i];
                    // A null slot means a rebuild is between removing the old player and
                    // registering the new one.
                    if (p == null) continue;

                    var state = p.State;

                    // 1) Error 立即处理
                    if (state == VLCState.Error || state == VLCState.Ended)
                    {
                        Console.WriteLine($"Watchdog: idx={i} state={state}, initiating ForceRebuild");
                        // Not awaited, so the loop moves on to the other channels while the
                        // rebuild runs.
                        _ = ForceRebuildPlayerAsync(i);
                        continue;
                    }

                    // 心跳检测
                    DateTime last = DateTime.MinValue;
                    // ElementAtOrDefault yields MinValue for an index past the list.
                    lock (_locker) last = _lastTimeUpdates.ElementAtOrDefault(i);

                    var playing = false;
                    try { playing = p.IsPlaying; } catch { playing = false; }

                    // With the default 60 s threshold, a player that reports playing but whose
                    // last heartbeat was 75 s ago is stuck; notPlaying covers a stopped player
                    // whose channel still holds an MRL.
                    bool stuck = playing && (DateTime.UtcNow - last).TotalSeconds > _stuckThresholdSeconds;
                    bool notPlaying = (!playing) && (!string.IsNullOrEmpty(SafeGetCurrentMrl(i)));

                    if (stuck || notPlaying)
                    {
                        // Recovery is awaited, so one slow channel delays the checks of the
                        // channels after it in the same tick.
                        Console.WriteLine($"Watchdog: idx={i} stuck={stuck} notPlaying={notPlaying} state={state}");
                        // 先做温柔恢复（停止 -> 短延时 -> 重启），若失败则 ForceRebuild
                        await GentleRecoverAsync(i).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Watchdog exception: " + ex.Message);
                }
            }
        }
        private async Task GentleRecoverAsync(int index)
        {
            try
            {
                var p = _mediaPlayers[index];
                // The MRL is read before StopAsync clears it and is then handed back to PlayAsync,
                // which stores it again.
                var mrl = SafeGetCurrentMrl(index);
                if (p == null || string.IsNullOrEmpty(mrl)) return;

                // 若未在播放 => 直接用当前 MRL 再 Play
                try
                {
                    if (!p.IsPlaying)
                    {
                        // A player that is not playing is stopped through the gate as well, which
                        // clears its MRL until the replay restores it.
                        await StopAsync(index).ConfigureAwait(false);
                        await PlayAsync(index, mrl, _isHigh[index]).ConfigureAwait(false);
                        return;
                    }

                    // 如果正在播放但疑似 stuck，先短暂停止并重启（温柔恢复）
                    // Stopped through the gate, so a rebuild cannot dispose the player meanwhile.
                    await StopAsync(index).ConfigureAwait(false);
                    // A 200 ms pause between stopping a stuck player and starting it again.
                    await Task.Delay(200).ConfigureAwait(false);
                    await PlayAsync(index, mrl, _isHigh[index]).ConfigureAwait(false);
                }
                catch
                {
                    // fallback: ForceRebuild
                    Console.WriteLine($"GentleRecover failed idx={index} -> ForceRebuild");
                    // StopAsync and PlayAsync catch most failures themselves, so this rebuild runs
                    // mainly for exceptions that escape them, such as cancellation of PlayAsync's
                    // wait.
                    await ForceRebuildPlayerAsync(index).ConfigureAwait(false);
                }
            }
            catch { }
        }
        // 绑定播放器事件
        private void AttachEventHandlersToPlayers()
        {
            // Null entries in the initial list get no handlers, since AttachPlayerEvents returns
            // on null.
            for (int i = 0; i < _mediaPlayers.Count; i++)
            {
                AttachPlayerEvents(_mediaPlayers[i], i);
            }
        }

        private void AttachPlayerEvents(MediaPlayer player, int index)
        {
            if (player == null) return;

            // 心跳即时更新
            player.TimeChanged += (s, e) =>
            {
                // Each TimeChanged refreshes this channel's heartbeat, the value the watchdog's
                // stuck check reads.
                lock (_locker)
                {
                    if (index >= 0 && index < _lastTimeUpdates.Count)
                        _lastTimeUpdates[index] = DateTime.UtcNow;
                }
            };

            player.EncounteredError += (s, e) =>
            {
                Console.WriteLine($"Player[{index}] EncounteredError -> ForceRebuild");
                // Started without awaiting, since this handler runs on a LibVLC event thread.
                _ = ForceRebuildPlayerAsync(index);
            };

            player.EndReached += (s, e) =>
            {
                // EndReached 有时意味着异常（RTSP 源关闭），尝试温柔恢复
                Console.WriteLine($"Player[{index}] EndReached -> GentleRecover");
                // The end of a stream is treated as a drop: the stored MRL is replayed instead of
                // the channel being left idle.
                _ = GentleRecoverAsync(index);
            };
        }

        // ========== Utility ==========
        private string SafeGetCurrentMrl(int index)
        {
            lock (_locker)
            {
                // An index outside the list returns null, the same as a channel with no stream.
                if (index < 0 || index >= _currentMrls.Count) return null;
                return _currentMrls[index];
            }
        }

        // 返回索引处的播放器，确保播放器对象被创建并留有事件
        private MediaPlayer EnsureMediaPlayer(int index)
        {
            lock (_locker)
            {
                // An existing player is reused; a new one is created only for a missing or null
                // slot.
                if (index < _mediaPlayers.Count && _mediaPlayers[index] != null) return _mediaPlayers[index];

                // create new player and attach events
                var newPlayer = new MediaPlayer(_libVLC);
                newPlayer.EnableHardwareDecoding = true;
                newPlayer.EnableMouseInput = false;
                AttachPlayerEvents(newPlayer, index);

                while (_mediaPlayers.Count <= index) _mediaPlayers.Add(null);
                // The other lists are padded with null, true and MinValue so every parallel list
                // reaches this index.
                _mediaPlayers[index] = newPlayer;

                // ensure helper lists
                while (_currentMrls.Count <= index) _currentMrls.Add(null);
                while (_isHigh.Count <= index) _isHigh.Add(true);
                while (_lastTimeUpdates.Count <= index) _lastTimeUpdates.Add(DateTime.MinValue);

                return newPlayer;
            }
        }

        /// <summary>
        /// Pads all five parallel lists up to index, views with null, keeping existing entries.
        /// </summary>
        private void EnsureListCapacity(int index)
        {
            lock (_locker)
            {
                while (_currentMrls.Count <= index) _currentMrls.Add(null);
                while (_isHigh.Count <= index) _isHigh.Add(true);
                while (_lastTimeUpdates.Count <= index) _lastTimeUpdates.Add(DateTime.MinValue);
                while (_mediaPlayers.Count <= index) _mediaPlayers.Add(null);
                while (_videoViews.Count <= index) _videoViews.Add(null);
            }
        }
        // 停止 / 启动 watchdog（安全）
        public void StopWatchdog()
        {
            try
            {
                // The timer keeps its interval and handler, so StartWatchdogTimer can resume it.
                _watchdogTimer?.Stop();
            }
            catch { }
        }

        public void StartWatchdogTimer()
        {
            try
            {
                // After Dispose the timer is disposed, and the exception from Start is swallowed.
                _watchdogTimer?.Start();
            }
            catch { }
        }

        // ========== Dispose ==========
        public void Dispose()
        {
            // Calls after the first do nothing.
            if (_disposed) return;
            _disposed = true;

            // stop background tasks & timers
            _cts.Cancel();
            // Cancelling first makes any tick that fires from now on return at once; a tick
            // already running is not interrupted.
            StopWatchdog();

            _watchdogTimer?.Dispose();

            // detach views on UI
            foreach (var v in _videoViews)
            {
                try
                {
                    // Invoke waits for the UI thread, so each view is unbound before its player is
                    // disposed below; a null view throws here and is skipped.
                    v.Dispatcher?.Invoke(() => v.MediaPlayer = null);
                }
                catch { }
            }

            // stop & dispose players
            lock (_locker)
            {
                // Each player is stopped before disposal, and null slots are skipped.
                foreach (var p in _mediaPlayers)
                {
                    try
                    {
                        if (p != null)
                        {
                            try { if (p.IsPlaying) p.Stop(); } catch { }
                            try { p.Dispose(); } catch { }
                        }
                    }
                    catch { }
                }

                // With the list empty, PlayAsync and StopAsync reject every index.
                _mediaPlayers.Clear();
            }
        }
    }
}
