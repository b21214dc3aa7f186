using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace SpotifyDiscordRPC.Tests
{
    /// <summary>
    /// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a temporary folder before any test
    /// runs, so the tests stay off the user's real settings.
    /// </summary>
    internal static class TestFolders
    {
        public static string AppData { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            string root = Path.Combine(Path.GetTempPath(), "SpotifyDiscordRPC.Tests-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath gives an empty path for a folder that doesn't exist.
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpotifyDiscordRPC");
        }
    }
}
