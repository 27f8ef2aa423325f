/*
 * Eight player states, each tagged with a Description attribute that holds a Chinese label, and
 * with no explicit values, so the enum's default value is NoSignal.
 */
using System.ComponentModel;

namespace GalneRa.Tools
{
    public enum PlayerStatus
    {
        [Description("无视频信号")] NoSignal,
        [Description("正在连接中")] Connecting,
        [Description("播放错误")] Error,             // 视频播放失败
        [Description("设备离线")] Offline,            // 视频离线
        [Description("正在缓冲")] Buffering,          // 正在缓冲
        [Description("正常播放")] Playing,            // 正常播放中
        [Description("视频加载中")] Loading,
        [Description("清晰度切换中")] Changing,
    }
}
