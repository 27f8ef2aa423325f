namespace GalneRa.model
{
    /// <summary>
    /// A camera of the user's areas. Host and RtspPwd come from the server's ActivateDevice answer,
    /// and the stream addresses are built from them, so a refresh changes all three. They are
    /// empty while Host is empty.
    /// </summary>
    public class CameraItem
    {
        public string CameraName { get; set; }
        public string DeviceId { get; set; }
        public string Host { get; set; }
        public string RtspPwd { get; set; }

        // 主码流
        public string Url1 => StreamUrl("live0.h265");
        // 子码流
        public string Url2 => StreamUrl("live1.h265");
        // ffmpeg 录像用的主码流
        public string Urlff => Url1;

        private string StreamUrl(string stream) => string.IsNullOrEmpty(Host) ? "" : $"rtsp://admin:{RtspPwd}@{Host}/{stream}";
    }
}
