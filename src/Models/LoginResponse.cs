using System.Net;

namespace FenreNix.Models
{
    /// <summary>
    /// Built by ApiService.Login, not read from JSON; Token is set only on success.
    /// </summary>
    public class LoginResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public OAuthToken Token { get; set; }
    }
}
