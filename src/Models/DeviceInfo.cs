using Newtonsoft.Json;
using System.Collections.Generic;

namespace FenreNix.Models
{
    /// <summary>
    /// Device info response; Device holds "id", "user_id" and "name", with numbers read as long.
    /// </summary>
    public class DeviceInfo
    {
        [JsonProperty("device")]
        public Dictionary<string, object> Device { get; set; }

        [JsonProperty("account_type")]
        public string AccountType { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
