using System.Net;
using System.Net.Sockets;
using FenreNix;
using FreedomApi;

namespace LanriNex.Tests
{
    /// <summary>
    /// One web API stand-in for the whole run, on a free loopback port. RemoteConfig.FreedomURI
    /// points at it before the first ApiService call, since HttpClientFactory reads it once.
    /// </summary>
    internal static class ApiStandIn
    {
        private static readonly FreedomApiServer server = Start();

        public static string Url => server.BaseUrl;

        private static FreedomApiServer Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var apiServer = new FreedomApiServer(port);
            apiServer.Start();
            RemoteConfig.FreedomURI = apiServer.BaseUrl;
            return apiServer;
        }
    }
}
