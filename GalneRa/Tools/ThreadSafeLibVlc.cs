/*
 * Wraps one shared LibVLC instance so that creating, controlling and releasing media players and
 * media run one at a time behind a single semaphore, _vlcLock, and keeps per-player health
 * timestamps in concurrent dictionaries. CreateMediaPlayer hooks TimeChanged to record a
 * last-progress time in _playerLastTime, and the play methods refresh it after a successful start.
 * EnsurePlayingAsync reads that time through IsDelayMore, and the frame timestamps through
 * IsFrameOutputStuck, to report a stalled player. SmoothSwitchQualityAsync and RecoverIfStuckAsync
 * chain SafeStopAsync, SafeDisposeMedia, CreateMedia and SafePlayAsync to swap a player's media.
 * Players are released through SafeDisposeMediaPlayer, which detaches handlers and clears
 * per-player entries before disposing; Dispose runs it for each player in _playerLastTime and then
 * disposes both semaphores.
 */
using LibVLCSharp.Shared;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GalneRa.Tools
{
    /// <summary>
    /// 线程安全的 LibVLC 管理器
    /// 内部使用 _vlcLock 保护原生 lock / unlock 操作
    /// </summary>
    public class ThreadSafeLibVlc : IDisposable
    {
        #region 私有字段
        /// <summary>
        /// Supplied by the caller and used for every Media and MediaPlayer made here. Dispose never
        /// disposes it, so the caller keeps ownership.
        /// </summary>
        private readonly LibVLC _libVlc;
        // 保护对 libvlc 原生操作的访问
        private readonly SemaphoreSlim _vlcLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only by Dispose and checked by ThrowIfDisposed. SafeDisposeMedia,
        /// SafeDisposeMediaPlayer and the monitor methods do not check it, which lets Dispose still
        /// call SafeDisposeMediaPlayer after setting it.
        /// </summary>
        private bool _disposed = false;

        // 线程安全的计数器
        private int _activePlayers = 0;

        // 默认等待超时
        private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Taken only by the two SafePlayAsync overloads, so at most four play attempts can wait
        /// for player events at once; a fifth caller waits for one of them to finish.
        /// </summary>
        private readonly SemaphoreSlim _createThrottle = new SemaphoreSlim(4, 4); // 同时创建不超过4个MediaPlayer


        #endregion

        #region 属性
        /// <summary>
        /// Returns the live dictionary rather than a copy. Entries a caller adds or removes change
        /// what IsDelayMore, GetLastTime and Dispose see.
        /// </summary>
        public ConcurrentDictionary<MediaPlayer, DateTime> PlayerLastTime
        {
            get { return _playerLastTime; }
        }
        /// <summary>
        /// Incremented in CreateMediaPlayer and decremented in SafeDisposeMediaPlayer, but only
        /// when player.Dispose returns without throwing.
        /// </summary>
        public int ActivePlayerCount => _activePlayers;
       
        #endregion

        #region 构造函数
        public ThreadSafeLibVlc(LibVLC libVlc)
        {
            // A null LibVLC fails here, at construction, rather than at the first Create call.
            _libVlc = libVlc ?? throw new ArgumentNullException(nameof(libVlc));
           
        }
        #endregion

        #region Create Methods
        /// <summary>
        /// Returns the shared instance passed to the constructor; no new LibVLC is created.
        /// </summary>
        public LibVLC CreateLibvlc()
        {
            return _libVlc;
        }

        /// <summary>
        /// Creates the player under _vlcLock and attaches a TimeChanged handler that feeds
        /// _playerLastTime. SemaphoreSlim is not reentrant, so this method and the other locking
        /// methods must not be called while a caller already holds _vlcLock.
        /// </summary>
        public MediaPlayer CreateMediaPlayer()
        {
            ThrowIfDisposed();
            _vlcLock.Wait();
            try
            {
                var mp = new MediaPlayer(_libVlc);
                Task.Delay(500).ConfigureAwait(true);
                // From here the player counts toward ActivePlayerCount until
                // SafeDisposeMediaPlayer disposes it.
                Interlocked.Increment(ref _activePlayers);

                // attach time changed and stuck detection
                EventHandler<MediaPlayerTimeChangedEventArgs> timeChangedHandler = (s, e) =>
                {
                    // A stored time is refreshed only while it is less than 30 seconds old, so a
                    // longer gap freezes it. For example, with an update at t=0 and the next
                    // TimeChanged at t=31, nothing is refreshed, and IsDelayMore reports a delay
                    // from t=61 on unless a play method resets the time.
                    if (_playerLastTime.ContainsKey(mp))
                    {
                        var lastTime = _playerLastTime[mp];
                        if ((DateTime.Now - lastTime).TotalSeconds < 30)
                        {
                            _playerLastTime.AddOrUpdate(mp, DateTime.Now, (k, v) => DateTime.Now);
                        }
                    }
                    else
                    {
                        _playerLastTime.AddOrUpdate(mp, DateTime.Now, (k, v) => DateTime.Now);
                    }
                };
                // The delegate instance is stored because a lambda can only be unsubscribed with
                // that same instance; SafeDisposeMediaPlayer removes it from here and detaches it.
                _timeChangedHandlers[mp] = timeChangedHandler;
                mp.TimeChanged += timeChangedHandler;
                // No frame monitoring here: its video callbacks give libvlc no picture buffer,
                // which crashes the process at the first frame and takes the picture from the
                // VideoView.
                return mp;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace mrl; SmoothSwitchQualityAsync treats that
        /// null as a failed attempt and retries.
        /// </summary>
        public Media CreateMedia(string mrl)
        {
         
            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(mrl)) return null;

            _vlcLock.Wait();
            try
            {
                Media media = null;
                // The prefix test is case-sensitive. An mrl starting with lowercase "rtsp" is
                // opened as a location (a URI); everything else, including "RTSP…" or http
                // addresses, is opened as a file path.
                if (mrl.StartsWith("rtsp"))
                {
                    media = new Media(_libVlc, mrl, FromType.FromLocation);
                }
                else
                {
                    media = new Media(_libVlc, mrl, FromType.FromPath);
                }
         
                return media;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// Always opens the mrl as a location, so it must be a URI. The two options are added
        /// before the Media is returned, so they apply whenever it is played.
        /// </summary>
        public Media CreateRecordMedia(string mrl)
        {
		

            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(mrl)) return null;

            _vlcLock.Wait();
            try
            {
                // 直接创建并返回（不再在内部做长延时）
                var m = new Media(_libVlc, mrl, FromType.FromLocation);
                m.AddOption(":rtsp-tcp");           // 强制 TCP，减少丢包/重传
                m.AddOption(":no-hw-decoding");     // 某些环境可避免 HW 编解码导致的错误

                return m;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// 同步创建 Media（本地文件快速创建）
        /// </summary>
        public Media CreateLocalFileMedia(string path)
        {
            // Does the same as the non-rtsp branch of CreateMedia, without the prefix check.
            ThrowIfDisposed();
            if (string.IsNullOrWhiteSpace(path)) return null;

            _vlcLock.Wait();
            try
            {
                var media = new Media(_libVlc, path, FromType.FromPath);

                return media;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        #endregion

        #region Dispose Methods

        /// <summary>
        /// 安全释放单个 Media 对象
        /// </summary>
        public void SafeDisposeMedia(Media? media)
        {
            // A null media returns before the lock is taken. Exceptions from Dispose are
            // swallowed, and the lock is still released by the finally block.
            if (media == null) return;

            _vlcLock.Wait();
            try
            {
                media.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// Tears a player down in a fixed order: detach its TimeChanged handler, drop its frame
        /// callbacks, stop it, wait, clear its dictionary entries, then dispose it. Every failure
        /// is swallowed so later steps still run.
        /// </summary>
        public void SafeDisposeMediaPlayer(MediaPlayer player)
        {
            if (player == null) return;

            // The lock is held for the whole teardown, including the 150 ms wait, so every other
            // locked call waits behind it. When NativeReference is already zero, nothing is done:
            // the counter is not decremented and the dictionary entries stay.
            _vlcLock.Wait();
            try
            {
                // 已释放检查
                if (((Internal)player).NativeReference != IntPtr.Zero)
                {
                    try
                    {
                        // 1) 取消并移除事件
                        if (_timeChangedHandlers.TryRemove(player, out var handler))
                        {
                            player.TimeChanged -= handler;
                        }

                        // 2) 停止监控
                        MonitorFrameDispose(player);

                        // 3) 如果正在播放则停止
                        if (player.IsPlaying)
                        {
                            player.Stop();
                        }
                    }
                    catch
                    {
                        // 忽略异常，保证后续清理仍能进行
                    }

                    // 4) 延迟，使 libvlc 有机会结束原生线程（延长到 150ms）
                    try
                    {
                        // This waits synchronously and blocks the calling thread, not just a task,
                        // while _vlcLock is held.
                        Task.Delay(150).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // ignore
                    }

                    //5) 从字典里移除计时
                    // This runs after the delay, so an event raised during Stop cannot leave a
                    // stale entry behind.
                    _playerLastTime.TryRemove(player, out _);
                    // Frame timestamps and stuck counts are cleared as well, so a later player
                    // object cannot inherit them.
                    _playerLastFrame.TryRemove(player, out _);
                    _frameStuckCount.TryRemove(player, out _);

                    // 6) 最终 Dispose（放在最后）
                    try
                    {
                        player.Dispose();
                        // The decrement is skipped when Dispose throws, so ActivePlayerCount then
                        // stays one higher.
                        Interlocked.Decrement(ref _activePlayers);
                    }
                    catch (Exception)
                    {
                        // ignore, native might already be gone
                    }
                }
            }
            catch (Exception)
            {
                // ignore other
            }
            finally
            {
                _vlcLock.Release();
            }
        }


        #endregion

        #region Media Playback / Handling
        /// <summary>
        /// 处理媒体（ - 停止/播放），内部使用超时取消防止死锁
        /// </summary>
        public async Task<bool> SafePlayAsync(MediaPlayer player, Media media, TimeSpan? timeout = null)
        {
            // Plays the given media and waits for the first of Playing (true), EndReached or
            // EncounteredError (false), or the timeout (false, after a Stop). A null player or
            // media returns false before any wait.
            ThrowIfDisposed();
            if (player == null || media == null) return false;

            var to = timeout ?? _defaultTimeout;
            // A single token bounds the throttle wait, the lock wait and the event wait together.
            // If the token expires during the throttle wait, the OperationCanceledException
            // reaches the caller, because that await comes before the try block; the throttle is
            // then not released, since it was never taken.
            using var cts = new CancellationTokenSource(to);

            // 控制并发创建
            await _createThrottle.WaitAsync(cts.Token).ConfigureAwait(false);
            bool started = false;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // player's event thread when an event handler sets the result.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var lastBufferTime = DateTime.UtcNow;

            // subscribe using local functions so we can capture tcs and lastBufferTime
            void OnPlaying(object? s, EventArgs e) => tcs.TrySetResult(true);
            // The first result set wins. An EndReached or error that fires after Playing cannot
            // change an already true result.
            void OnEndReached(object? s, EventArgs e) => tcs.TrySetResult(false);
            void OnError(object? s, EventArgs e) => tcs.TrySetResult(false);
            void OnBuffering(object? s, MediaPlayerBufferingEventArgs e)
            {
                if (e.Cache > 0) lastBufferTime = DateTime.UtcNow;
            }

            try
            {
                // use a lock only around the native Play() call to block concurrent native access
                await _vlcLock.WaitAsync(cts.Token).ConfigureAwait(false);
                try
                {
                    // A player whose native handle is gone returns false without subscribing; the
                    // finally block still releases the throttle.
                    if (((Internal)player).NativeReference == IntPtr.Zero) return false;
                    // Subscribed before Play(): a quick start raises Playing before it returns.
                    player.Playing += OnPlaying;
                    player.EndReached += OnEndReached;
                    player.EncounteredError += OnError;
                    player.Buffering += OnBuffering;
                    started = player.Play(media);
                    if (started)
                    {
                        // Resets the progress time at start, so IsDelayMore measures from this
                        // play rather than from an older entry.
                        _playerLastTime.AddOrUpdate(player, DateTime.Now, (k, v) => DateTime.Now);
                    }
                }
                catch (Exception)
                {
                    started = false;
                }
                finally
                {
                    _vlcLock.Release();
                }
                // When Play reports failure there is nothing to wait for, so the method returns at
                // once.
                if (!started)
                    return false;

                // wait for either event or timeout
                var completedTask = await Task.WhenAny(tcs.Task, Task.Delay(to, cts.Token)).ConfigureAwait(false);
                // The delay uses the same token, so when the deadline passes it ends as cancelled
                // rather than completed. WhenAny returns it without throwing in both cases, and
                // either is treated as a timeout. For example, with a 6 s timeout and no Playing
                // event, the player is stopped and false is returned.
                if (completedTask != tcs.Task)
                {
                    // timed out; treat as failure and attempt stop
                    try { player.Stop(); } catch { }
                    return false;
                }

                // Reading Result does not block, because this line is reached only after tcs.Task
                // has completed.
                return tcs.Task.Result;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            finally
            {
                // unsubscribe
                try
                {
                    // Detached on every path, so an event from a later play cannot complete this
                    // call's TaskCompletionSource.
                    player.Playing -= OnPlaying;
                    player.EndReached -= OnEndReached;
                    player.EncounteredError -= OnError;
                    player.Buffering -= OnBuffering;
                }
                catch { }

                // Paired with the throttle wait, which always succeeded if this finally block is
                // reached.
                _createThrottle.Release();
            }
        }

        /// <summary>
        /// 播放（本地文件，timeout 推荐短一点避免骤长等待）
        /// </summary>
        public async Task<bool> SafePlayAsync(MediaPlayer player, TimeSpan? timeout = null)
        {
            // Resumes the player's current media. Unlike the other overload, there is no
            // NativeReference check and no EncounteredError subscription, so an error ends the
            // wait only by the timeout, and a timeout does not stop the player.
            ThrowIfDisposed();
            if (player == null) return false;

            var to = timeout ?? _defaultTimeout;
            using var cts = new CancellationTokenSource(to);

            await _createThrottle.WaitAsync(cts.Token).ConfigureAwait(false);
            bool started = false;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnPlaying(object? s, EventArgs e) => tcs.TrySetResult(true);
            void OnEndReached(object? s, EventArgs e) => tcs.TrySetResult(false);

            try
            {
                // Subscribed before Play(): resuming a paused player raises Playing inside it.
                player.Playing += OnPlaying;
                player.EndReached += OnEndReached;

                // use lock only around the native Play() call
                await _vlcLock.WaitAsync(cts.Token).ConfigureAwait(false);
                try
                {
                    started = player.Play();
                    if (started)
                    {
                        _playerLastTime.AddOrUpdate(player, DateTime.Now, (k, v) => DateTime.Now);
                    }
                }
                catch (Exception)
                {
                    started = false;
                }
                finally
                {
                    _vlcLock.Release();
                }
                if (!started)
                    return false;

                var completedTask = await Task.WhenAny(tcs.Task, Task.Delay(to, cts.Token)).ConfigureAwait(false);
                // Returns true only when Playing arrived before the deadline. EndReached, the
                // timeout and a cancelled delay all give false.
                return completedTask == tcs.Task && tcs.Task.Result;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            finally
            {
                try
                {
                    player.Playing -= OnPlaying;
                    player.EndReached -= OnEndReached;
                }
                catch { }

                _createThrottle.Release();
            }

        }

        /// <summary>
        /// 暂停
        /// </summary>
        public async Task<bool> SafePauseAsync(MediaPlayer player)
        {
            // Returns true once Pause has been called on a live player; the resulting state is not
            // checked. A disposed native handle or any exception gives false.
            ThrowIfDisposed();
            if (player == null) return false;

            await _vlcLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (((Internal)player).NativeReference == IntPtr.Zero) return false;
                player.Pause();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public async Task<bool> SafeStopAsync(MediaPlayer? player)
        {
            // Returns true for any player with a live native handle, even when it was neither
            // playing nor paused and so was not stopped.
            ThrowIfDisposed();
            if (player == null) return false;

            await _vlcLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (((Internal)player).NativeReference == IntPtr.Zero) return false;

                // only stop when playing or paused
                if (player.State == VLCState.Playing || player.State == VLCState.Paused)
                {
                    player.Stop();
                }

                // small delay to let native side settle
                try
                {
                    // The lock is held through this 120 ms wait, so a following locked call starts
                    // only after the native stop has had that time.
                    await Task.Delay(120).ConfigureAwait(false);
                }
                catch { }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// 静音
        /// </summary>
        public async Task<bool> SafeMuteAsync(MediaPlayer? player, bool mute)
        {
            // Sets the mute flag under the lock and holds the lock for a further 120 ms. It
            // returns false only when the native handle is gone or an exception is thrown.
            ThrowIfDisposed();
            if (player == null) return false;

            await _vlcLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (((Internal)player).NativeReference == IntPtr.Zero) return false;
                player.Mute = mute;

                // delay briefly
                try
                {
                    await Task.Delay(120).ConfigureAwait(false);
                }
                catch { }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// 设置倍速
        /// </summary>
        public async Task<bool> SafeSetRateAsync(MediaPlayer? player, float rate)
        {
            // The rate is passed to SetRate unchanged, with no range or native-handle check; only
            // an exception gives false.
            ThrowIfDisposed();
            if (player == null) return false;

            await _vlcLock.WaitAsync().ConfigureAwait(false);
            try
            {
                player.SetRate(rate);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// 下一帧
        /// </summary>
        public async Task<bool> SafeNextFrameAsync(MediaPlayer? player)
        {
            // Calls NextFrame under the lock; only an exception makes this return false.
            ThrowIfDisposed();
            if (player == null) return false;

            await _vlcLock.WaitAsync().ConfigureAwait(false);
            try
            {
                player.NextFrame();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _vlcLock.Release();
            }
        }

        /// <summary>
        /// 平滑精准切换画质
        /// </summary>
        public async Task<bool> SmoothSwitchQualityAsync(MediaPlayer? player, string newMrl, int retries = 2, int delayMsBetweenRetries = 250)
        {
            // Makes up to retries + 1 attempts, because the counter is incremented before the
            // check (retries=2 gives 3 attempts). Each attempt stops the player, disposes its
            // current media, builds the new media and plays it with a 6 s timeout, pausing
            // delayMsBetweenRetries between failures.
            ThrowIfDisposed();
            if (player == null || string.IsNullOrWhiteSpace(newMrl)) return false;

            int attempt = 0;
            while (attempt <= retries)
            {
                attempt++;
                Media? newMedia = null;

                await SafeStopAsync(player).ConfigureAwait(false);

                try
                {
                    // The old media is released before the new one is created; SafeDisposeMedia
                    // returns at once when the player has no media.
                    SafeDisposeMedia(player.Media);

                    newMedia = CreateMedia(newMrl);
                }
                catch (Exception)
                {
                    newMedia = null;
                }

                // A null here means CreateMedia rejected the mrl or threw. Because CreateMedia
                // rejects the same mrl every time, this path repeats until the attempts are used
                // up.
                if (newMedia == null)
                {
                    // 等待后重试
                    await Task.Delay(delayMsBetweenRetries).ConfigureAwait(false);
                    continue;
                }

                // 使用已有的 SafePlayAsync（内部处理超时/事件）
                try
                {
                    // The progress time is written again after success, although SafePlayAsync has
                    // already refreshed it when Play started.
                    var ok = await SafePlayAsync(player,newMedia, TimeSpan.FromSeconds(6)).ConfigureAwait(false);
                    if (ok)
                    {
                        _playerLastTime.AddOrUpdate(player, DateTime.Now, (k, v) => DateTime.Now);
                        return true;
                    }
                }
                catch (Exception)
                {
                    // swallow and retry
                }

                try
                {
                    // A media that failed to play is disposed before the next attempt creates a
                    // fresh one.
                    SafeDisposeMedia(newMedia);
                }
                catch { }

                // 等待然后重试
                await Task.Delay(delayMsBetweenRetries).ConfigureAwait(false);
                newMedia = null;
            }

            // 全部重试失败
            return false;
        }
        #endregion

        #region Status / Monitoring
        /// <summary>
        /// 检查媒体是否正在播放， 并消除卡顿。
        /// </summary>
        public async Task<MediaHealthStatus> EnsurePlayingAsync(MediaPlayer? player, string mrl, int retryDelayMs = 500)
        {
            // Reports health without trying to repair anything: a player counts as playing only if
            // IsPlaying is true, its progress time is no more than 60 s old and its frame check
            // does not report a stall. Desc then holds the state name or the failure reason.
            ThrowIfDisposed();
            MediaHealthStatus status = new MediaHealthStatus();
            status.IsPlaying = false;
            status.Desc = "";
            if (player == null || string.IsNullOrWhiteSpace(mrl))
            {
                status.Desc = "媒体被释放 或没有链接";
                return status;
            }

            // 快速检查
            try
            {
                // The state's enum name, such as "Playing", is the default description. A later
                // failure reason replaces it.
                status.Desc = player.State+"";
                status.IsPlaying = player.IsPlaying;
            }
            catch
            {
                status.IsPlaying = false;
            }

            if (status.IsPlaying)
            {
                // The progress-time check runs first, so a player that fails both checks is
                // reported with the delay reason.
                if (IsDelayMore(player, 60))
                {
                    status.IsPlaying = false;
                    status.Desc = "播放延迟时间大于60秒";
                    return status;
                }

                if (IsFrameOutputStuck(player, 60))
                {
                    status.IsPlaying = false;
                    status.Desc = "输出帧层堵塞";
                    return status;
                }
            }
            // Every path that gets past the null check waits retryDelayMs before returning, except
            // the two early failure returns above.
            await Task.Delay(retryDelayMs).ConfigureAwait(false);

            return status;
        }

        /// <summary>
        /// Installs video callbacks whose display callback stamps _playerLastFrame for each shown
        /// frame, and stores the delegates in _videoCallbackHolders so they stay referenced while
        /// native code can call them. It seeds the timestamp so that the first check has a starting
        /// point.
        /// </summary>
        public void MonitorFrame(MediaPlayer mp)
        {
            try
            {
                // 保存回调委托，稍后在 MonitorFrameDispose 中显式取消
                LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb lockCb = (opaque, planes) => IntPtr.Zero;
                LibVLCSharp.Shared.MediaPlayer.LibVLCVideoUnlockCb unlockCb = (opaque, picture, planes) => { };
                LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb displayCb = (opaque, picture) =>
                {
                    // This is the only place a frame timestamp advances after the seed, so
                    // IsFrameOutputStuck sees progress only through this callback.
                    _playerLastFrame.AddOrUpdate(mp, DateTime.Now, (k, v) => DateTime.Now);
                };

                // 记录 holder 供后续取消
                mp.SetVideoCallbacks(lockCb, unlockCb, displayCb);
                _videoCallbackHolders[mp] = (lockCb, unlockCb, displayCb);

                // initialize last frame timestamp
                _playerLastFrame[mp] = DateTime.Now;
            }
            catch (Exception)
            {
                // ignore if vlc not supported for callbacks in this context
            }
        }

        /// <summary>
        /// Removes the player's entry and passes the stored delegates back to SetVideoCallbacks; a
        /// player without an entry is left untouched. SafeDisposeMediaPlayer calls it while holding
        /// _vlcLock.
        /// </summary>
        public void MonitorFrameDispose(MediaPlayer mp)
        {
            try
            {
                // 取消之前注册的回调
                if (_videoCallbackHolders.TryRemove(mp, out var holder))
                {
                    try
                    {
                        // 取消回调
                        mp.SetVideoCallbacks(holder.lockCb, holder.unlockCb,holder.displayCb);
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// 判断视频卡住（显示层停滞）
        /// </summary>
        private bool IsFrameOutputStuck(MediaPlayer player, int thresholdSeconds = 60)
        {
            // A player with no frame timestamp always gives false; only MonitorFrame creates one.
            // For a stale timestamp, the 61st consecutive stale check returns true: the count goes
            // 1, 2, …, 60, and the call that finds 60 resets it to 0. Any fresh check in between
            // resets the count to 0.
            if (_playerLastFrame.TryGetValue(player, out var lastFrame))
            {
                if ((DateTime.Now - lastFrame).TotalSeconds > thresholdSeconds)
                {
                    // 增加卡顿计数，超过阈值才返回 true
                    if (_frameStuckCount.TryGetValue(player, out var cnt))
                    {
                        _frameStuckCount[player] = cnt + 1;
                        if (cnt >= 60)
                        {
                            // 重置计数器以避免长期锁定
                            _frameStuckCount[player] = 0;
                            return true;
                        }
                    }
                    else
                    {
                        _frameStuckCount[player] = 1;
                    }
                }
                else
                {
                    // 没有卡住，重置计数器
                    _frameStuckCount[player] = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// 判断是否播放延迟
        /// </summary>
        private bool IsDelayMore(MediaPlayer player, int thresholdSeconds = 60)
        {
            // A player with no entry gives false. With thresholdSeconds=60 and a last time 61 s
            // ago, the difference of 61 exceeds 60 and the method returns true; at exactly 60 s it
            // returns false.
            if (_playerLastTime.TryGetValue(player, out var lastFrame))
            {
                if ((DateTime.Now - lastFrame).TotalSeconds > thresholdSeconds)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 恢复方法：尝试停止、释放当前 Media、重建 Media 并尝试播放。
        /// 使用 vlcLock 包裹原生操作。
        /// </summary>
        public async Task<bool> RecoverIfStuckAsync(MediaPlayer? player, string? mrl, int repairRetries = 1)
        {
            // Makes repairRetries attempts (default 1; zero or a negative value makes none). With
            // a null or empty mrl each attempt only stops the player and then counts as failed.
            ThrowIfDisposed();
            if (player == null) return false;

            int attempt = 0;
            while (attempt < repairRetries)
            {
                try
                {
                    // 停止（会短暂持有锁）
                    await SafeStopAsync(player).ConfigureAwait(false);
                    await Task.Delay(80).ConfigureAwait(false);

                    if (!string.IsNullOrEmpty(mrl))
                    {
                        // 重建 media
                        if (((Internal)player).NativeReference != IntPtr.Zero)
                        {
                            // The current media is disposed only while the player's native handle
                            // is alive, because reading player.Media after that is not done.
                            SafeDisposeMedia(player.Media);
                        }

                        // A whitespace-only mrl passes the IsNullOrEmpty test, but CreateMedia
                        // returns null for it, and SafePlayAsync then returns false for the null
                        // media.
                        var newMedia = CreateMedia(mrl!);
                       
                        var started = await SafePlayAsync(player, newMedia, TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                        if (started)
                        {
                            _playerLastTime.AddOrUpdate(player, DateTime.Now, (k, v) => DateTime.Now);
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // 忽略，继续下一次尝试（直到 repairRetries）
                }

                // Also reached after a swallowed exception, so a throwing attempt uses up one
                // retry.
                attempt++;
            }

            return false;
        }

        /// <summary>
        /// Returns null for a null player or for a player with no recorded progress time yet.
        /// </summary>
        public DateTime? GetLastTime(MediaPlayer? player)
        {
            if (player == null) return null;
            if (_playerLastTime.TryGetValue(player, out var lastTime))
            {
                return lastTime;
            }
            return null;
        }
        #endregion

        #region Dispose / Utility

        /// <summary>
        /// Called at the start of each public create, play and status method; the dispose and
        /// monitor helpers skip it.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ThreadSafeLibVlc));
        }

        /// <summary>
        /// The flag is set first, so a second call returns at once and new public calls throw while
        /// cleanup runs.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Keys returns a snapshot, so SafeDisposeMediaPlayer can remove entries during the
                // loop. Only players with a progress time are reached, that is, those that got a
                // TimeChanged event or a successful play.
                foreach (var mp in _playerLastTime.Keys)
                {
                    try
                    {

                        SafeDisposeMediaPlayer(mp);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // 清理剩余的 video callback holders（若有）
                foreach (var kv in _videoCallbackHolders.Keys)
                {
                    try
                    {
                        // Passing nulls for all three callbacks clears the custom video callbacks
                        // for any player still in _videoCallbackHolders.
                        kv.SetVideoCallbacks(null, null, null); // 恢复默认回调，避免引用委托

                    }
                    catch { }
                }
                _videoCallbackHolders.Clear();
            }
            catch
            {
                // ignore
            }

            try
            {
                // The semaphores are disposed last, after every step above that takes _vlcLock has
                // finished.
                _vlcLock?.Dispose();
            }
            catch
            {
                //ignore
            }

            try
            {
                _createThrottle?.Dispose();
            }
            catch
            {
                // ignore
            }
        }

        #endregion
        #region Member Variable
        // 每个 player 的状态字典（player -> timestamp/count）
        private readonly ConcurrentDictionary<MediaPlayer, DateTime> _playerLastTime = new ConcurrentDictionary<MediaPlayer, DateTime>();
        /// <summary>
        /// Written only by MonitorFrame and its display callback, and read by IsFrameOutputStuck.
        /// </summary>
        private readonly ConcurrentDictionary<MediaPlayer, DateTime> _playerLastFrame = new ConcurrentDictionary<MediaPlayer, DateTime>();
        /// <summary>
        /// Counts consecutive stale frame checks per player, as used by IsFrameOutputStuck.
        /// </summary>
        private readonly ConcurrentDictionary<MediaPlayer, int> _frameStuckCount = new ConcurrentDictionary<MediaPlayer, int>();
        /// <summary>
        /// Holds the TimeChanged delegate attached to each player by CreateMediaPlayer, so that it
        /// can be detached during disposal.
        /// </summary>
        private readonly ConcurrentDictionary<MediaPlayer, EventHandler<MediaPlayerTimeChangedEventArgs>> _timeChangedHandlers
        = new ConcurrentDictionary<MediaPlayer, EventHandler<MediaPlayerTimeChangedEventArgs>>();

        // 每个 player 对应的视频回调持有者（lockCb, unlockCb, displayCb）
        private readonly ConcurrentDictionary<MediaPlayer, (MediaPlayer.LibVLCVideoLockCb lockCb,
                                                           MediaPlayer.LibVLCVideoUnlockCb unlockCb,
                                                           MediaPlayer.LibVLCVideoDisplayCb displayCb)> _videoCallbackHolders
            = new ConcurrentDictionary<MediaPlayer, (MediaPlayer.LibVLCVideoLockCb, MediaPlayer.LibVLCVideoUnlockCb, MediaPlayer.LibVLCVideoDisplayCb)>();
        private readonly ConcurrentDictionary<MediaPlayer, long> _playerLastPosition = new ConcurrentDictionary<MediaPlayer, long>();
        private readonly ConcurrentDictionary<MediaPlayer, int> _playerLastDisplayed = new ConcurrentDictionary<MediaPlayer, int>();
        private readonly ConcurrentDictionary<MediaPlayer, int> _playerStuckCount = new ConcurrentDictionary<MediaPlayer, int>();
        private readonly ConcurrentDictionary<MediaPlayer, float> _playerLastProgress = new ConcurrentDictionary<MediaPlayer, float>();

        #endregion
    }
    /// <summary>
    /// Result of EnsurePlayingAsync: IsPlaying is true only when every check passed, and Desc holds
    /// either the player's state name or the reason it failed.
    /// </summary>
    public class MediaHealthStatus
    {
        public bool IsPlaying { set; get; }
        public string Desc { set; get; }
    }
}
