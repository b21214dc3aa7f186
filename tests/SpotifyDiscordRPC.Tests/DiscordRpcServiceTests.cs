/*
 * Runs a Python script listening on Discord's IPC socket path in the test runtime folder and
 * parses each line it prints as JSON. It checks that a presence sent through DiscordRpcService
 * arrives as an object with Discord's field names, and that ClearPresence later produces a null
 * line.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using DiscordRPC;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SpotifyDiscordRPC.Tests
{
    public class DiscordRpcServiceTests
    {
        [Fact]
        public void PresenceReachesDiscordAndClearClearsIt()
        {
            var startInfo = new ProcessStartInfo("python3", $"\"{Path.Combine(AppContext.BaseDirectory, "discord_stand_in.py")}\"")
            {
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false
            };
            // The child gets the runtime folder directly, giving it the same socket folder the
            // service connects through.
            startInfo.Environment["XDG_RUNTIME_DIR"] = TestFolders.Runtime;
            using var standIn = Process.Start(startInfo);
            var activities = new BlockingCollection<JToken>();
            // Lines arrive on a background thread; the blocking collection hands them to the test
            // thread with timeouts.
            standIn.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null)
                {
                    activities.Add(JToken.Parse(e.Data));
                }
            };
            standIn.BeginOutputReadLine();
            try
            {
                // Waits up to 5 s (50 × 100 ms) for the socket file; a timeout isn't an error
                // here, and the assertions below report it.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(TestFolders.Runtime, "discord-ipc-0")); i++)
                {
                    Thread.Sleep(100);
                }

                using var service = new DiscordRpcService();
                service.Initialize("123456789");
                var presence = new RichPresence
                {
                    Details = "Song",
                    State = "Artist",
                    Assets = new Assets { LargeImageKey = "spotify" }
                };

                // Calls before the ready event are dropped, so the presence is passed again
                // until one reaches the stand-in.
                JToken activity = null;
                for (int i = 0; i < 20 && activity == null; i++)
                {
                    service.UpdatePresence(presence);
                    // Each take waits up to 500 ms and lines that aren't objects are skipped, so
                    // if nothing arrives the 20 rounds give the connection at least 10 s.
                    while (activity == null && activities.TryTake(out var received, 500))
                    {
                        if (received.Type == JTokenType.Object)
                        {
                            activity = received;
                        }
                    }
                }
                Assert.NotNull(activity);
                Assert.Equal("Song", (string)activity["details"]);
                Assert.Equal("Artist", (string)activity["state"]);
                Assert.Equal("spotify", (string)activity["assets"]["large_image"]);

                service.ClearPresence();
                bool cleared = false;
                while (!cleared && activities.TryTake(out var received, 5000))
                {
                    cleared = received.Type == JTokenType.Null;
                }
                Assert.True(cleared);
            }
            finally
            {
                // Killed in finally so a failed assertion doesn't leave the script running.
                standIn.Kill();
            }
        }
    }
}
