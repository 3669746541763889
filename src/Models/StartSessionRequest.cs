/*
 * Request body for starting a session; the id sets collapse duplicate device or filter-list ids
 * before serialization.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FenreNix.Models
{
    public class StartSessionRequest
    {
        [JsonProperty("duration")]
        public int Duration { get; set; }

        /// <summary>
        /// Sent as a preformatted string rather than a date type.
        /// </summary>
        [JsonProperty("start_time")]
        public string StartTime { get; set; }

        [JsonProperty("device_ids")]
        public HashSet<int> DeviceIds { get; set; }

        [JsonProperty("filter_list_ids")]
        public HashSet<int> FilterListIds { get; set; }
    }
}
