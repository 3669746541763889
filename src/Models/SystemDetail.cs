/*
 * One labelled value for JSON, marked critical or not, and also [Serializable].
 */
using Newtonsoft.Json;
using System;

namespace FenreNix.Models
{
    [Serializable]
    public class SystemDetail
    {
        [JsonProperty("label")]
        public string Label { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
        [JsonProperty("critical")]
        public bool Critical { get; set; }
    }
}
