using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SpotifyDiscordRPC.Tests
{
    /// <summary>
    /// Points ApplicationData (XDG_CONFIG_HOME on Linux) and Discord's socket folder
    /// (XDG_RUNTIME_DIR) at temporary folders before any test runs, so the tests stay off the
    /// user's real settings and Discord client.
    /// </summary>
    internal static class TestFolders
    {
        public static string AppData { get; private set; }
        public static string Runtime { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            string root = Path.Combine(Path.GetTempPath(), "SpotifyDiscordRPC.Tests-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath gives an empty path for a folder that doesn't exist.
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Runtime = Directory.CreateDirectory(Path.Combine(root, "run")).FullName;
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Runtime);
            AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpotifyDiscordRPC");
        }
    }
}
