using Newtonsoft.Json;

namespace FenreNix.Models
{
    /// <summary>
    /// Answer to a browser sign-in: the app's access token and the account it belongs to.
    /// </summary>
    public class SessionExchangeResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("user")]
        public UserSessionExchange User { get; set; }
    }
}
