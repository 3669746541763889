/*
 * Maps the session status JSON, with snake_case keys, onto properties; keys missing from the JSON
 * leave the lists null and the poll interval null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FenreNix.Models
{
    public class SessionStatus
    {
        [JsonProperty("duration")]
        public double Duration { get; set; }

        [JsonProperty("enabled_uris")]
        public List<string> EnabledUris { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Nullable, so a response without this key can be told apart from one with a value.
        /// </summary>
        [JsonProperty("poll_interval_v2")]
        public int? PollIntervalV2 { get; set; }

        [JsonProperty("block_apps")]
        public bool BlockApps { get; set; }

        [JsonProperty("local_filters")]
        public List<string> Filters { get; set; }
    }
}
