/*
 * Body for the app_device_pairs route, pairing an app name with a device id.
 */
using Newtonsoft.Json;

namespace FenreNix.Models
{
    public class AppUpdate
    {
        [JsonProperty("app_name")]
        public string AppName { get; set; }

        [JsonProperty("device_id")]
        public int DeviceId { get; set; }
    }
}
