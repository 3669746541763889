// Stand-in for the SocketIOClient.Windows7 package, which NuGet does not serve here. That package
// gave Windows 7 a managed websocket; on this runtime System.Net.WebSockets is managed code, so
// this hands on to SocketIOClient's own websocket client.
using SocketIOClient.Transport;

namespace SocketIOClient.Windows7
{
    public class ClientWebSocketManaged : SystemNetWebSocketsClientWebSocket
    {
        /// <summary>
        /// Engine.IO protocol 4, the default of SocketIOOptions.EIO.
        /// </summary>
        public ClientWebSocketManaged() : base(4)
        {
        }
    }
}
