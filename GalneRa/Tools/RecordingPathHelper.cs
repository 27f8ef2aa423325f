using GalneRa.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GalneRa.Tools
{
    /// <summary>
    /// Where both recorders write: &lt;path&gt;/&lt;deviceId&gt;/&lt;yyyyMMdd_HHmmss&gt;.mp4, named by the
    /// time the file starts.
    /// </summary>
    public static class RecordingPathHelper
    {
        public const string FileNameFormat = "yyyyMMdd_HHmmss";

        /// <summary>
        /// The folder chosen on the storage page, or else GalneRa under the user's videos folder;
        /// created when missing.
        /// </summary>
        public static string GetPath()
        {
            var path = AppConfig.RecordingPath;
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "GalneRa");
            }
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A camera's recordings that start on the given day, earliest first.
        /// </summary>
        public static List<RecordingFile> GetRecordings(string deviceId, DateTime day)
        {
            var folder = Path.Combine(GetPath(), deviceId);
            if (!Directory.Exists(folder)) return new List<RecordingFile>();

            var recordings = new List<RecordingFile>();
            foreach (var file in Directory.GetFiles(folder, $"{day:yyyyMMdd}_*.mp4"))
            {
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), FileNameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                {
                    recordings.Add(new RecordingFile(start, file));
                }
            }
            return recordings.OrderBy(r => r.Start).ToList();
        }
    }

    public record RecordingFile(DateTime Start, string Path)
    {
        public override string ToString() => Start.ToString("HH:mm:ss");
    }
}
