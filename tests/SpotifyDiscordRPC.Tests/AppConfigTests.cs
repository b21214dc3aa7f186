/*
 * Checks that all five settings survive a save and load, that Reload brings a later save into an
 * instance loaded earlier, and that a missing file leaves every property at its default; both
 * tests share the temporary folder TestFolders redirects ApplicationData to.
 */
using System.IO;
using Xunit;

namespace SpotifyDiscordRPC.Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void SavedValuesAreLoadedAndReloaded()
        {
            var first = AppConfig.Load();
            first.SpotifyClientId = "id";
            first.SpotifyClientSecret = "secret";
            first.SpotifyAccessToken = "access";
            first.SpotifyRefreshToken = "refresh";
            first.IsRpcEnabled = true;
            first.Save();

            var second = AppConfig.Load();
            Assert.Equal("id", second.SpotifyClientId);
            Assert.Equal("secret", second.SpotifyClientSecret);
            Assert.Equal("access", second.SpotifyAccessToken);
            Assert.Equal("refresh", second.SpotifyRefreshToken);
            Assert.True(second.IsRpcEnabled);

            // Loaded while the file still holds "access" and true, so the assertions below pass
            // only if Reload reads second's save; the client id check shows Reload keeps values
            // that didn't change.
            var third = AppConfig.Load();
            second.SpotifyAccessToken = "new access";
            second.IsRpcEnabled = false;
            second.Save();
            third.Reload();
            Assert.Equal("new access", third.SpotifyAccessToken);
            Assert.False(third.IsRpcEnabled);
            Assert.Equal("id", third.SpotifyClientId);
        }

        [Fact]
        public void MissingFileLoadsEmptySettings()
        {
            string file = Path.Combine(TestFolders.AppData, "config.json");
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            var config = AppConfig.Load();

            Assert.Null(config.SpotifyClientId);
            Assert.Null(config.SpotifyAccessToken);
            Assert.False(config.IsRpcEnabled);
        }
    }
}
