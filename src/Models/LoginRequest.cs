/*
 * Carries the sign-in fields that the token route reads under these snake_case keys. The server
 * code here answers 400 unless username, password and hash are present and grant_type is absent or
 * "password". It answers 422 when Register is set for an email that is already taken.
 */
using Newtonsoft.Json;

namespace FenreNix.Models
{
    /// <summary>
    /// OAuth password-grant body; Register asks the service to create the account first.
    /// </summary>
    public class LoginRequest
    {
        [JsonProperty("username")]
        public string UserName { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("os")]
        public string OS { get; set; }

        [JsonProperty("grant_type")]
        public string GrantType { get; set; }

        [JsonProperty("register")]
        public bool Register { get; set; }

        [JsonProperty("device_name")]
        public string DeviceName { get; set; }
    }
}
