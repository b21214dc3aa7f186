/*
 * Runs FileStatusPublisher against the temporary AppData folder and reads what it writes on its
 * own timer. It checks field names in snake case, a large_image of "spotify" that the data never
 * sets, unset fields left out, and the file deleted by Dispose, and that a callback returning null
 * leaves an existing file alone.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SpotifyDiscordRPC.Tests
{
    public class FileStatusPublisherTests
    {
        private static readonly string StatusFile = Path.Combine(TestFolders.AppData, "spotify_status.json");

        [Fact]
        public void WritesDataUnderItsNamesAndDisposeRemovesFile()
        {
            // Start and LargeText stay unset, so their keys must be missing from the file.
            var data = new DiscordRpcData
            {
                Details = "Song",
                State = "Artist",
                SmallImage = "pause",
                Buttons = new[] { new { label = "Слушать", url = "https://example.org/track" } }
            };
            var publisher = new FileStatusPublisher(() => data);
            publisher.Start();

            JObject json = null;
            // Polls up to 5 s; an IOException, as when the file doesn't exist yet or is held by
            // the writer, just means another try.
            for (int i = 0; i < 50 && (json == null || !json.ContainsKey("details")); i++)
            {
                Thread.Sleep(100);
                try
                {
                    json = JObject.Parse(File.ReadAllText(StatusFile));
                }
                catch (IOException)
                {
                }
            }

            Assert.Equal("Song", (string)json["details"]);
            Assert.Equal("Artist", (string)json["state"]);
            Assert.Equal("spotify", (string)json["large_image"]);
            Assert.Equal("pause", (string)json["small_image"]);
            Assert.Equal("https://example.org/track", (string)json["buttons"][0]["url"]);
            Assert.Equal("Слушать", (string)json["buttons"][0]["label"]);
            Assert.False(json.ContainsKey("start"));
            Assert.False(json.ContainsKey("large_text"));

            publisher.Dispose();
            Assert.False(File.Exists(StatusFile));
        }

        [Fact]
        public void NullDataLeavesFileAsItWas()
        {
            Directory.CreateDirectory(TestFolders.AppData);
            // Known exact text, so any rewrite would show in the final comparison.
            File.WriteAllText(StatusFile, "{\"details\":\"old\"}");
            int calls = 0;
            var publisher = new FileStatusPublisher(() =>
            {
                Interlocked.Increment(ref calls);
                return null;
            });
            publisher.Start();

            // A second call means the timer ticked again after the first null, still without
            // touching the file.
            for (int i = 0; i < 50 && Volatile.Read(ref calls) < 2; i++)
            {
                Thread.Sleep(100);
            }
            publisher.Stop();

            Assert.True(calls >= 2);
            Assert.Equal("{\"details\":\"old\"}", File.ReadAllText(StatusFile));
            publisher.Dispose();
        }
    }
}
