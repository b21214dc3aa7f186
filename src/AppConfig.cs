using System;
using System.IO;
using Newtonsoft.Json;

namespace SpotifyDiscordRPC
{
    /// <summary>
    /// The program's settings, kept as JSON in the same AppData folder that FileStatusPublisher
    /// writes to; a missing file gives empty settings.
    /// </summary>
    public class AppConfig
    {
        public string SpotifyClientId { get; set; }
        public string SpotifyClientSecret { get; set; }
        public string SpotifyAccessToken { get; set; }
        public string SpotifyRefreshToken { get; set; }
        public bool IsRpcEnabled { get; set; }

        private static string ConfigFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpotifyDiscordRPC", "config.json");

        public static AppConfig Load()
        {
            var config = new AppConfig();
            config.Reload();
            return config;
        }

        /// <summary>
        /// Reads the file again into this instance, so holders of it see the saved values.
        /// </summary>
        public void Reload()
        {
            if (File.Exists(ConfigFile))
            {
                JsonConvert.PopulateObject(File.ReadAllText(ConfigFile), this);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
