/*
 * Boots the WPF application: on startup it initializes the LibVLC native core, builds a
 * dependency-injection container, makes sure a GlobalData object sits in the application
 * resources, and shows the login window resolved from that container. The container holds three
 * channel managers, for live RTSP, playback and recording. Each is handed one of the three LibVLC
 * factory methods below. Transient wrappers expose a manager's per-channel lookup as a delegate.
 * The static ServiceProvider is null until OnStartup builds it, so GetService and Logger fail if
 * used earlier.
 */
using GalneRa.Tools;
using LibVLCSharp.Shared;
using System;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalneRa.Services;

namespace GalneRa
{
    public partial class App : Application
    {
        public static IServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// Resolves from the container on every access; the logger is registered as a singleton, so
        /// each access yields the same instance.
        /// </summary>
        public static ILoggerService Logger => GetService<ILoggerService>();

        // 通用服务获取方法
        public static T GetService<T>() where T : class
        {
            // GetService returns null rather than throwing when T is not registered, unlike the
            // GetRequiredService call used for the login window.
            return ServiceProvider.GetService<T>();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // 初始化 LibVLCSharp
            Core.Initialize();

            // 构建服务容器
            var services = new ServiceCollection();
            // The container must be built before anything resolves from it, including the login
            // window below and LoginWindow's own constructor, which reads App.ServiceProvider
            // directly.
            ConfigureServices(services);
            ServiceProvider = services.BuildServiceProvider();

            // A missing resource key reads as null, so a fresh GlobalData is created and added
            // under that key; an existing one declared in the resources is reused.
            var globalData = Application.Current.Resources["GlobalData"] as GlobalData;
            if (globalData == null)
            {
                globalData = new GlobalData();
                Application.Current.Resources.Add("GlobalData", globalData);
            }

            base.OnStartup(e);

            // 获取登录窗口并启动应用
            var loginWindow = ServiceProvider.GetRequiredService<LoginWindow>();
            // LoginWindow is registered as transient, so this is a new instance; on a successful
            // login it opens the main window and closes itself.
            loginWindow.Show();

        }

        private void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<ILoggerService, LoggerService>();

            // Each manager receives its factory method as a delegate rather than a built LibVLC,
            // so instance creation is left to the manager; the singleton lambda itself runs only
            // on first resolution.
            services.AddSingleton(provider => new LibVLCManager(CreateRTSPLibVLC));

            services.AddSingleton(provider => new LibVLCBackManager(CreatePlaybackLibVLC));

            services.AddSingleton(provider => new LibVLCRecordManager(CreateRecorderLibVLC));

            // Transient: each resolution returns a new closure, but every closure calls into the
            // same singleton LibVLCManager, so all (channelIndex, renew) lookups share its state.
            services.AddTransient<Func<int, bool, ThreadSafeLibVlc>>(provider =>
            {
                var manager = provider.GetRequiredService<LibVLCManager>();
                return (channelIndex, renew) => manager.GetInstanceForChannel(channelIndex, renew);
            });

            // The Up wrappers give the playback and record lookups their own types, because a
            // second Func<int, bool, ThreadSafeLibVlc> registration would replace the first when
            // the plain Func is resolved.
            services.AddTransient<LibVLCPlaybackUp>(provider =>
            {
                var manager = provider.GetRequiredService<LibVLCBackManager>();
                return new LibVLCPlaybackUp((channelIndex, renew) => manager.GetInstanceForChannel(channelIndex, renew));
            });


            services.AddTransient<LibVLCRecorderUp>(provider =>
            {
                var manager = provider.GetRequiredService<LibVLCRecordManager>();
                return new LibVLCRecorderUp((channelIndex, renew) => manager.GetInstanceForChannel(channelIndex, renew));
            });

            // These singletons call the factories directly, so each holds its own LibVLC apart
            // from any the managers create; the instance is built on first resolution, not at
            // startup.
            services.AddSingleton<LibVLCRecorder>(provider => new LibVLCRecorder(CreateRecorderLibVLC()));
            services.AddSingleton<LibVLCPlayback>(provider => new LibVLCPlayback(CreatePlaybackLibVLC()));

            // Windows and pages are transient, so each resolution constructs a new instance.
            services.AddTransient<LoginWindow>();
            services.AddTransient<MWindow>();

            // 注册菜单页
            services.AddTransient<Pages.LivePage>();
            services.AddTransient<Pages.PlaybackPage>();
            services.AddTransient<Pages.StoragePage>();
            services.AddTransient<Pages.SettingsPage>();

          
        }

        /// <summary>
        /// Builds the LibVLC used by LibVLCManager for live views. If LibVLC rejects the full
        /// option set, the catch retries with only TCP transport and 300 ms network caching; a
        /// failure there propagates to whoever triggered the factory.
        /// </summary>
        private LibVLC CreateRTSPLibVLC()
        {
            try
            {
                var options = new string[]
                {
                // 1. 强制TCP传输（核心参数）
                "--rtsp-tcp",
                
                // 2. 网络缓冲优化
                "--network-caching=2000",       // 网络缓冲2秒
                "--live-caching=300",           // 直播流低延迟

                "--sout-mux-caching=300",

                // 3. 硬件加速器
                "--avcodec-hw=dxva2",
                
                // 4. 界面显示
                "--no-sub-autodetect-file",     // 禁用字幕自动检测
                "--no-video-title-show",        // 禁用标题显示
                "--no-snapshot-preview",        // 禁用快照预览
                
                // 5. 性能优化
                "--drop-late-frames",           // 丢弃延迟帧，避免积压
                "--skip-frames",                // 允许跳帧，保证实时性

                "--clock-jitter=0",       // 时钟抖动补偿
                "--no-sout-all",                // 禁用全输出
                "--no-spu",                     // 禁用字幕渲染

                "--quiet",                      // 安静模式
                "--verbose=2",                  // ← 详细程度
                "--file-logging",
                "--logfile=vlc-log.txt"         // ← 保存到文件
                };

                // Debug.WriteLine is compiled out of release builds, so the option list is logged
                // only in debug runs.
                System.Diagnostics.Debug.WriteLine($"[Main LibVLC] 初始化参数: {string.Join(", ", options)}");
                return new LibVLC(options);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Main LibVLC] 初始化异常: {ex.Message}");
                return new LibVLC("--rtsp-tcp", "--network-caching=300");
            }
        }

        /// <summary>
        /// 录像专用LibVLC - 无渲染/TCP传输/长缓存
        /// </summary>
        private LibVLC CreateRecorderLibVLC()
        {
            try
            {
                var options = new[]
                {
            // ===== 核心容错配置 =====
            "--vout=dummy",                    // 无渲染（仅录制）
            "--audio-time-stretch",            // 音频断流处理
            "--quiet",                         // 关闭冗余日志
            
            // ===== 流畅度优化（避免丢失）=====
            "--avcodec-hw=none",          
            "--drop-late-frames",              // 丢弃延迟帧，保证实时性
            "--skip-frames",                   // 跳帧策略
            
            // ===== 网络缓冲区优化 =====
            "--rtsp-frame-buffer-size=200",    // RTSP帧缓冲大小
            "--network-caching=3000",          // 网络缓存3秒
            "--rtsp-tcp",          // 使用TCP传输以提高可靠性
                };

                System.Diagnostics.Debug.WriteLine($"[Recorder LibVLC] 初始化极致容错参数: {string.Join(", ", options)}");
                return new LibVLC(options);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Recorder LibVLC] 初始化失败: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[Recorder LibVLC] 回退极简参数");
                // The fallback keeps TCP but selects a Direct3D 11 video output instead of the
                // dummy output used by the full recorder profile.
                return new LibVLC("--network-caching=300", "--rtsp-tcp", "--vout=direct3d11");
            }
        }

        /// <summary>
        /// 回放专用LibVLC - 最简配置
        /// </summary>
        private LibVLC CreatePlaybackLibVLC()
        {
            try
            {
                // Frame dropping and skipping are both disabled here, the reverse of the live and
                // recorder profiles, so playback keeps every frame rather than favoring latency.
                var options = new[]
                {
                    // 核心：为本地文件播放设计的稳定参数
                    "--file-caching=5000",             // 文件缓存（本地文件可以小一点）
                    "--network-caching=0",             // 无网络缓存
                    "--avcodec-hw=none",               // 关闭硬解码确保兼容性
                    "--no-drop-late-frames",           // 禁用丢帧
                    "--no-skip-frames",                // 禁用跳帧
                    
                    // 字幕和音频优化
                    "--subsdec-encoding=UTF-8",        // UTF-8字幕编码
                    "--aout=directsound",              // 音频输出模块
                    
                    // 仅对本地文件操作有效
                    "--input-fast-seek",               // 启用快速寻址
                    "--verbose=0",                     // 最少日志
                };

                var vlc = new LibVLC(options);

                // 添加日志监听（仅输出错误）
                vlc.Log += (s, e) =>
                {
                    // The handler is attached before the instance is returned, so only Error-level
                    // messages reach the console; warnings and debug messages are ignored.
                    if (e.Level == LogLevel.Error)
                    {
                        Console.WriteLine($"[VLC Log] {e.Module}: {e.Message} (Level: {e.Level})");
                    }
                };

                return vlc;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Playback LibVLC] 初始化失败: {ex.Message}");
                // The fallback instance gets no log handler and uses the same minimal options as
                // the recorder fallback.
                return new LibVLC("--network-caching=300", "--rtsp-tcp", "--vout=direct3d11");
            }
        }
    }

    // 包装器类
    public class LibVLCRecorder
    {
        public LibVLC LibVLC { get; }
        public LibVLCRecorder(LibVLC vlc) => LibVLC = vlc;
    }

    /// <summary>
    /// Separate wrapper types let the container keep several LibVLC instances and per-channel
    /// delegates apart, since it keys registrations by type.
    /// </summary>
    public class LibVLCPlayback
    {
        public LibVLC LibVLC { get; }
        public LibVLCPlayback(LibVLC vlc) => LibVLC = vlc;
    }

    /// <summary>
    /// Calling LibVLC(channelIndex, renew) forwards to LibVLCBackManager.GetInstanceForChannel on
    /// the singleton playback manager.
    /// </summary>
    public class LibVLCPlaybackUp
    {
        public Func<int, bool, ThreadSafeLibVlc> LibVLC { get; }
        public LibVLCPlaybackUp(Func<int, bool, ThreadSafeLibVlc> vlc) => LibVLC = vlc;
    }

    /// <summary>
    /// Calling LibVLC(channelIndex, renew) forwards to LibVLCRecordManager.GetInstanceForChannel on
    /// the singleton record manager.
    /// </summary>
    public class LibVLCRecorderUp
    {
        public Func<int, bool, ThreadSafeLibVlc> LibVLC { get; }
        public LibVLCRecorderUp(Func<int, bool, ThreadSafeLibVlc> vlc) => LibVLC = vlc;
    }




}
