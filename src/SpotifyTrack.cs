/*
 * Holds one poll's view of the current item; ProgressMs and DurationMs are milliseconds, zero when
 * the response omits them.
 */
namespace SpotifyDiscordRPC
{
    public class SpotifyTrack
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Url { get; set; }
        public string CoverArtUrl { get; set; }
        public long ProgressMs { get; set; }
        public long DurationMs { get; set; }
        public bool IsPlaying { get; set; }
    }
}
