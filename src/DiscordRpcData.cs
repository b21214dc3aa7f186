/*
 * Snapshot of the presence data written to the status file. JsonProperty fixes each JSON name, and
 * because every name already starts lower-case, the camel-case resolver leaves them as written.
 */
using Newtonsoft.Json;

namespace SpotifyDiscordRPC
{
    public class DiscordRpcData
    {
        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("large_text")]
        public string LargeText { get; set; }

        [JsonProperty("large_image")]
        public string LargeImage { get; set; } = "spotify";

        [JsonProperty("small_image")]
        public string SmallImage { get; set; }

        [JsonProperty("small_text")]
        public string SmallText { get; set; }

        /// <summary>
        /// Unix seconds; a null value drops the key from the file.
        /// </summary>
        [JsonProperty("start")]
        public long? Start { get; set; }

        [JsonProperty("end")]
        public long? End { get; set; }

        [JsonProperty("buttons")]
        public object[] Buttons { get; set; }
    }
}
