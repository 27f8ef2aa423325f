namespace GalneRa.Services
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO;

    /// <summary>
    /// Defaults come from appsettings.json beside the program. What the user changes is saved at
    /// once to usersettings.json under the user's application data and read over the defaults at
    /// the next start. Token and TokenExpiry live in memory only.
    /// </summary>
    public static class AppConfig
    {
        private static readonly string DefaultsFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        /// <summary>
        /// Not readonly, so it can be pointed at another file before Load is called again.
        /// </summary>
        internal static string UserFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalneRa", "usersettings.json");
        private static JObject _defaults;
        private static JObject _user;

        /// <summary>
        /// The first use of any member reads both files. A missing or malformed appsettings.json
        /// throws from this type initializer, and AppConfig then stays unusable for the rest of the
        /// process.
        /// </summary>
        static AppConfig() => Load();

        /// <summary>
        /// Reads both files again, as at a start.
        /// </summary>
        internal static void Load()
        {
            _defaults = JObject.Parse(File.ReadAllText(DefaultsFile));
            // With no user file yet, every value comes from the defaults.
            _user = File.Exists(UserFile) ? JObject.Parse(File.ReadAllText(UserFile)) : new JObject();
        }

        /// <summary>
        /// A key present in the user file wins even when its value is JSON null. A key in neither
        /// file throws.
        /// </summary>
        private static T Get<T>(string name) => (_user[name] ?? _defaults[name]).ToObject<T>();

        private static void Set(string name, object value)
        {
            // Only the keys the user has set are stored, so untouched keys keep following
            // appsettings.json. The whole object is rewritten on every set.
            _user[name] = JToken.FromObject(value);
            // Creates the GalneRa folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
            File.WriteAllText(UserFile, _user.ToString());
        }

        // 服务器与客户端凭据
        public static string WebApiHost => Get<string>(nameof(WebApiHost));
        public static string WebBApiHost => Get<string>(nameof(WebBApiHost));
        public static string ClientId => Get<string>(nameof(ClientId));
        public static string ClientSecret => Get<string>(nameof(ClientSecret));
        public static string GrantType => Get<string>(nameof(GrantType));
        public static string Scopes => Get<string>(nameof(Scopes));
        public static int TimeoutSeconds => Get<int>(nameof(TimeoutSeconds));
        public static string ForgetPWDURL => Get<string>(nameof(ForgetPWDURL));

        // 记住的登录
        public static string CacheLogin { get => Get<string>(nameof(CacheLogin)); set => Set(nameof(CacheLogin), value); }
        public static string CachePwd { get => Get<string>(nameof(CachePwd)); set => Set(nameof(CachePwd), value); }
        public static bool CachePwdChecked { get => Get<bool>(nameof(CachePwdChecked)); set => Set(nameof(CachePwdChecked), value); }

        // 录像设置
        public static string VideoType { get => Get<string>(nameof(VideoType)); set => Set(nameof(VideoType), value); }
        public static int RecordingQuality { get => Get<int>(nameof(RecordingQuality)); set => Set(nameof(RecordingQuality), value); }
        public static int RecordingTimes { get => Get<int>(nameof(RecordingTimes)); set => Set(nameof(RecordingTimes), value); }
        public static string RecordingPath { get => Get<string>(nameof(RecordingPath)); set => Set(nameof(RecordingPath), value); }

        public static string Token { get; set; }
        public static DateTime TokenExpiry { get; set; }
    }
}
