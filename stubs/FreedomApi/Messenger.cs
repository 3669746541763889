// Stand-in for the app's messenger (socket.io) server, for tests and local runs; not the real
// service. It speaks the part of Engine.IO 4 and Socket.IO over a websocket that SocketIOClient
// uses with the app's options: the open packet, the default namespace, ping/pong and "42" events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FreedomApi
{
    /// <summary>
    /// The app's sockets at /socket.io/. A "join" event with an access token ties a socket to the
    /// token's device; PollServer sends those devices' sockets the "device message" event.
    /// </summary>
    internal sealed class Messenger
    {
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(25);
        private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(20);

        private readonly Func<string, int?> deviceOfToken;
        private readonly Action<string> log;
        private readonly ConcurrentDictionary<Connection, bool> connections = new ConcurrentDictionary<Connection, bool>();

        /// <summary>
        /// deviceOfToken gives the device an access token was issued for, or null.
        /// </summary>
        public Messenger(Func<string, int?> deviceOfToken, Action<string> log)
        {
            this.deviceOfToken = deviceOfToken;
            this.log = log;
        }

        private sealed class Connection
        {
            public readonly WebSocket Socket;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
            public readonly string Sid = Store.NewToken();
            public int? DeviceId;

            public Connection(WebSocket socket)
            {
                Socket = socket;
            }

            public async Task Send(string packet)
            {
                await SendLock.WaitAsync();
                try
                {
                    await Socket.SendAsync(Encoding.UTF8.GetBytes(packet), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    SendLock.Release();
                }
            }
        }

        /// <summary>
        /// Only websocket requests reach this class. An Engine.IO server also answers HTTP
        /// long-polling at this path, but here such a request falls through to the ordinary routes
        /// and gets 404.
        /// </summary>
        public static bool Accepts(HttpListenerRequest request)
        {
            return request.IsWebSocketRequest && request.Url.AbsolutePath.TrimEnd('/') == "/socket.io";
        }

        public async Task Serve(HttpListenerContext context)
        {
            Connection connection;
            try
            {
                connection = new Connection((await context.AcceptWebSocketAsync(null)).WebSocket);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is HttpListenerException)
            {
                return;
            }

            log($"messenger: socket opened ({context.Request.Url.Query})");
            connections[connection] = true;
            using (var stop = new CancellationTokenSource())
            {
                try
                {
                    await connection.Send("0" + new JObject
                    {
                        ["sid"] = connection.Sid,
                        ["upgrades"] = new JArray(),
                        ["pingInterval"] = (int)PingInterval.TotalMilliseconds,
                        ["pingTimeout"] = (int)PingTimeout.TotalMilliseconds,
                        ["maxPayload"] = 1000000,
                    }.ToString(Formatting.None));
                    _ = Ping(connection, stop.Token);

                    string packet;
                    while ((packet = await Receive(connection.Socket)) != null && await Handle(connection, packet))
                    {
                    }
                }
                catch (Exception ex) when (ex is WebSocketException || ex is HttpListenerException || ex is ObjectDisposedException || ex is JsonException)
                {
                    log("messenger: " + ex.Message);
                }
                finally
                {
                    stop.Cancel();
                    connections.TryRemove(connection, out _);
                    connection.Socket.Dispose();
                    log("messenger: socket closed");
                }
            }
        }

        /// <summary>
        /// Sends the sockets of these devices {"action":"poll_server"}, which the app turns into a
        /// status poll.
        /// </summary>
        public void PollServer(IEnumerable<int> deviceIds)
        {
            var message = "42" + new JArray("device message", new JObject { ["action"] = "poll_server" }.ToString(Formatting.None)).ToString(Formatting.None);
            foreach (var connection in connections.Keys.Where(c => c.DeviceId.HasValue && deviceIds.Contains(c.DeviceId.Value)))
            {
                log($"messenger: poll_server to device {connection.DeviceId}");
                _ = connection.Send(message).ContinueWith(t => log("messenger: " + t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Answers one packet; false when the client closes.
        /// </summary>
        private async Task<bool> Handle(Connection connection, string packet)
        {
            switch (packet)
            {
                case "1":
                case "41":
                    return false;
                case "2":
                    await connection.Send("3");
                    return true;
                // A pong only keeps the loop running; no deadline is tracked. A client that stops
                // answering pings therefore stays connected here, whereas an Engine.IO server
                // closes it once pingTimeout passes without a pong.
                case "3":
                    return true;
            }

            if (packet.StartsWith("40"))
            {
                await connection.Send("40" + new JObject { ["sid"] = connection.Sid }.ToString(Formatting.None));
            }
            else if (packet.StartsWith("42"))
            {
                var args = JArray.Parse(packet.Substring(packet.IndexOf('[')));
                if ((string)args[0] == "join" && args.Count > 1)
                {
                    connection.DeviceId = deviceOfToken((string)args[1]);
                    log($"messenger: join -> device {connection.DeviceId?.ToString() ?? "none (unknown token)"}");
                }
            }

            return true;
        }

        private async Task Ping(Connection connection, CancellationToken stop)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(PingInterval, stop);
                    await connection.Send("2");
                }
            }
            catch (Exception)
            {
                // The socket closed or the connection ended.
            }
        }

        /// <summary>
        /// One whole text message, or null when the client closes.
        /// </summary>
        private static async Task<string> Receive(WebSocket socket)
        {
            var buffer = new byte[4096];
            var text = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }

                var chars = new char[decoder.GetCharCount(buffer, 0, result.Count)];
                decoder.GetChars(buffer, 0, result.Count, chars, 0);
                text.Append(chars);
                if (result.EndOfMessage)
                {
                    return text.ToString();
                }
            }
        }
    }
}
