/*
 * Holds the server's JSON reply for one artifact: a version string, a download URL and a checksum,
 * mapped from lowercase JSON keys.
 */
using Newtonsoft.Json;

namespace Briteza.Phoenix.Updater.Models
{
    internal class ServerVersionResponse
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; }
    }
}
