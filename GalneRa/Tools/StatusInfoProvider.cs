using System.ComponentModel;
using System.Reflection;

namespace GalneRa.Tools
{
    /// <summary>
    /// What a tile's status overlay shows: the status's Description and its image.
    /// </summary>
    public static class StatusInfoProvider
    {
        public static string GetText(PlayerStatus status) =>
            typeof(PlayerStatus).GetField(status.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? status.ToString();

        // Offline maps to img_live_offline.png, the image the placeholder already uses.
        public static string GetImagePath(PlayerStatus status) => $"/Resources/img_live_{status.ToString().ToLowerInvariant()}.png";
    }
}
