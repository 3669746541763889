/*
 * Reads sessions_run, which the server code here raises by one for each scheduled session.
 */
using Newtonsoft.Json;

namespace FenreNix.Models
{
    public class ProfileResponse
    {
        [JsonProperty("sessions_run")]
        public int SessionsRun { get; set; }
    }
}
