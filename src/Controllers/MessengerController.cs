/*
 * Keeps a Socket.IO connection to the messenger service and turns server pushes into session
 * polls. Connect needs an OAuth access token. It first disposes any old socket, then builds a
 * WebSocket-only client that sends the device ID and the file version in its query. It attaches
 * the connect, disconnect and device-message handlers before opening the connection. Each connect
 * saves the time and emits "join" with the token. A "device message" whose action is "poll_server"
 * calls SessionManager.PollSessionStatus, passing along any "message" field. Reconnect reopens the
 * existing socket, or runs Connect when there is none.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using SocketIOClient;
using SocketIOClient.Transport;
using SocketIOClient.Windows7;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;

namespace FenreNix.Controllers
{
    public class MessengerController
    {
        const string MESSENGER_DEVICE_EVENT = "device message";
        
        private SocketIO socket;

        public bool SocketIsConnected()
        {
            // Returns false when no socket exists yet or after Disconnect has cleared it.
            if (socket == null) { return false; }
            return this.socket.Connected;
        }

        public async Task Connect()
        {
            try
            {
                // Without a token it returns before Disconnect, so any existing socket is left as
                // it is.
                if (String.IsNullOrEmpty(SessionManager.Instance.authController.OAuthAccessToken)) { return; }
                // Tears down any socket first, connected or dropped, so two sockets never receive
                // the same pushes.
                await this.Disconnect();

                Log.Information($"Connecting to Messenger");
                this.socket = new SocketIO(RemoteConfig.FreedomMessengerURI, CreateOptions());
                // The string must equal "Windows 7" exactly for the managed WebSocket client to be
                // used.
                if(Utilities.WindowsVersionUtility.GetWindowsVersion() == "Windows 7")
                {
                    this.socket.ClientWebSocketProvider = () => new ClientWebSocketManaged();
                }
                // Handlers are attached before ConnectAsync so the first connect event is not
                // missed.
                this.ListenForConnectMessage();
                this.ListenForDisconnectMessage();
                this.ListenForDeviceMessage();
                await this.socket.ConnectAsync();
            } catch (Exception e)
            {
                // A failed connect is only logged, and the new socket stays assigned, so Reconnect
                // retries it with ConnectAsync.
                Log.Error(e, "Exception when connection to socket");
            }
        }

        public async Task Disconnect()
        {
            try
            {
                if (this.socket == null) { return; }

                Log.Information("Disconnecting from Messenger");
                if (socket.Connected) { await this.socket.DisconnectAsync(); }
                // Disposing also stops a dropped socket from reconnecting by itself beside a new
                // one. Cleared only after a successful disconnect; on exception the old socket
                // stays referenced.
                this.socket.Dispose();
                this.socket = null;
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception when disconnecting from socket");
            }
        }

        public async Task Reconnect()
        {
            try
            {
                if (this.socket == null)
                {
                    await this.Connect();
                    return;
                }

                // A socket that is already connected is left alone, and a dropped one reconnects
                // with its existing handlers and options.
                if (!socket.Connected)
                {
                    await this.socket.ConnectAsync();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception when reconnecting from socket");
            }
        }

        private static SocketIOOptions CreateOptions()
        {
            // Reads the file version of the running assembly for the "version" query value.
            var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return new SocketIOOptions
            {
                Query = new Dictionary<string, string>
                {
                    {"deviceID", SessionManager.Instance.DeviceID.ToString()},
                    {"version", fvi.FileVersion }
                },
                Transport = TransportProtocol.WebSocket
            };
        }

        private void ListenForConnectMessage()
        {
            socket.OnConnected += async (sender, args) =>
            {
                Log.Information($"Connected to Messenger");

                // The connect time is saved to settings on every connect, including reconnects.
                Properties.Settings.Default.MessengerConnectedAt = DateTime.Now;
                Properties.Settings.Default.Save();
                try
                {
                    // Connected is checked again because the socket may drop before the handler
                    // runs.
                    if (socket.Connected)
                    {
                        // Sends the current token, read at connect time, so a reconnect after a
                        // token change sends the new one.
                        await this.socket.EmitAsync("join", SessionManager.Instance.authController.OAuthAccessToken);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception when emitting message from socket");
                }
            };
        }

        private void ListenForDisconnectMessage()
        {
            socket.OnDisconnected += (sender, disconnectReason) =>
            {
                Log.Information("Disconnected from Messenger: ({disconnectReason})", disconnectReason);
            };
        }

        private void ListenForDeviceMessage()
        {
            socket.On(MESSENGER_DEVICE_EVENT, (response) =>
            {
                // The receive time is saved before parsing, so it updates even for messages that
                // are not acted on.
                Properties.Settings.Default.LastSocketTimestamp = DateTime.Now;
                Properties.Settings.Default.Save();
                // The payload's first argument is read as a string holding JSON.
                var dataRaw = response.GetValue<string>(0);
                Log.Information("Device push message: {deviceMessage} Type: {dataType}", dataRaw, dataRaw.GetType());

                // JObject.Parse throws when the text is not a JSON object.
                var data = JObject.Parse(dataRaw);

                if (data.TryGetValue("action", out JToken action))
                {
                    var actionString = action.Value<string>();
                    Log.Information("Device push message action: {action}", actionString);
                    // Messages with any other action, or with no action, are only logged.
                    if (actionString == "poll_server")
                    {
                        var messageInfo = new Dictionary<string, object>();
                        // The "message" key is optional. When it is absent, PollSessionStatus gets
                        // an empty dictionary.
                        if (data.TryGetValue("message", out JToken message))
                        {
                            messageInfo["message"] = message;
                        }

                        Log.Information("Device push message info: {messageInfo}", KeyValueString(messageInfo));
                        Utilities.LogHelper.LogAndTrackEvent($"Polling called from socket");
                        SessionManager.Instance.PollSessionStatus(messageInfo);
                    }
                }
            });
        }

        private String KeyValueString(Dictionary<String, Object> dict)
        {
            // Values are formatted with their ToString, so a dictionary with one "message" entry
            // prints as {"message": "<value>"}, and an empty one prints as {}.
            var keyValues = dict.Select(kv => String.Format("\"{0}\": \"{1}\"", kv.Key, kv.Value));
            return "{" + string.Join(", ", keyValues) + "}";
        }
    }
}
