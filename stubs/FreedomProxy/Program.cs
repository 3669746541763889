// Stand-in for FreedomProxy.exe, the local filtering proxy that the app's ProxyManager starts; for
// local runs only, not the real program. It is an HTTP proxy on 127.0.0.1 at the port given by
// -port=N that answers requests for blocked hosts with a block page and forwards the others, and
// it takes the app's JSON-RPC commands on 127.0.0.1:7770.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FreedomProxy
{
    internal static class Program
    {
        /// <summary>
        /// Where ProxyManager.SendRpcCommand connects.
        /// </summary>
        private const int RpcPort = 7770;

        /// <summary>
        /// The title the app knows the block page by (Common.FreedomBlockedPageTitle).
        /// </summary>
        private const string BlockedPageTitle = "Freedom - Page Blocked";

        /// <summary>
        /// The sites of the last BlockSites command, lower case, without scheme, path or port.
        /// </summary>
        private static volatile string[] blockedSites = new string[0];

        private static int Main(string[] args)
        {
            var portArgument = args.FirstOrDefault(a => a.StartsWith("-port="));
            if (portArgument == null || !int.TryParse(portArgument.Substring("-port=".Length), out var port))
            {
                Console.Error.WriteLine("usage: FreedomProxy -port=N");
                return 2;
            }

            var proxy = new TcpListener(IPAddress.Loopback, port);
            var rpc = new TcpListener(IPAddress.Loopback, RpcPort);
            proxy.Start();
            rpc.Start();
            Console.WriteLine($"FreedomProxy stand-in: proxy on 127.0.0.1:{port}, JSON-RPC on 127.0.0.1:{RpcPort}");
            Task.WaitAll(Accept(proxy, ServeProxyClient), Accept(rpc, ServeRpcClient));
            return 0;
        }

        private static async Task Accept(TcpListener listener, Func<TcpClient, Task> serve)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            await serve(client);
                        }
                        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is JsonException || ex is UriFormatException)
                        {
                            Console.WriteLine("error: " + ex.Message);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// One command per connection, a JSON object without a line end; the app disconnects
        /// after sending it.
        /// </summary>
        private static async Task ServeRpcClient(TcpClient client)
        {
            var reader = new JsonTextReader(new StreamReader(client.GetStream(), Encoding.UTF8));
            var command = (JObject)await JToken.ReadFromAsync(reader);
            var parameters = command["params"] as JArray;
            switch ((string)command["method"])
            {
                case "FreedomProxy.BlockSites":
                    var sites = parameters?[0]?.ToObject<string[]>() ?? new string[0];
                    blockedSites = sites.Select(HostOf).Where(s => s.Length > 0).Distinct().ToArray();
                    Console.WriteLine($"BlockSites ({blockedSites.Length}): {string.Join(",", blockedSites)}");
                    break;
                case "FreedomProxy.UpdateProperties":
                    Console.WriteLine("UpdateProperties: " + parameters?[0]?.ToString(Formatting.None));
                    break;
                default:
                    Console.WriteLine("unknown RPC method: " + command["method"]);
                    break;
            }
        }

        /// <summary>
        /// "https://www.A.com:443/x" gives "www.a.com"; "*" stays "*".
        /// </summary>
        private static string HostOf(string site)
        {
            var host = site.Trim().ToLowerInvariant();
            var scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                host = host.Substring(scheme + 3);
            }

            host = host.Split('/')[0];
            return host.Split(':')[0];
        }

        /// <summary>
        /// A site blocks itself and its subdomains; "*" blocks every host.
        /// </summary>
        private static bool IsBlocked(string host)
        {
            host = host.ToLowerInvariant();
            return blockedSites.Any(site => site == "*" || host == site || host.EndsWith("." + site));
        }

        private static async Task ServeProxyClient(TcpClient client)
        {
            var stream = client.GetStream();
            var (head, rest) = await ReadHead(stream);
            if (head == null)
            {
                return;
            }

            var lines = head.Split("\r\n");
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3)
            {
                await Write(stream, "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }

            var (method, target, version) = (requestLine[0], requestLine[1], requestLine[2]);
            if (method == "CONNECT")
            {
                var hostAndPort = target.Split(':');
                var host = hostAndPort[0];
                if (IsBlocked(host))
                {
                    Console.WriteLine($"blocked CONNECT {target}");
                    await Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }

                using (var upstream = new TcpClient())
                {
                    await upstream.ConnectAsync(host, hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 443);
                    await Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    await upstream.GetStream().WriteAsync(rest);
                    await Pipe(stream, upstream.GetStream());
                }

                return;
            }

            var uri = new Uri(target);
            if (IsBlocked(uri.Host))
            {
                Console.WriteLine($"blocked {method} {target}");
                var page = $"<!DOCTYPE html><html><head><title>{BlockedPageTitle}</title></head><body><h1>{WebUtility.HtmlEncode(uri.Host)} is blocked</h1></body></html>";
                await Write(stream, $"HTTP/1.1 403 Forbidden\r\nContent-Type: text/html\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n{page}");
                return;
            }

            // Forwarded in origin form, one request per connection.
            var forwarded = new StringBuilder($"{method} {uri.PathAndQuery} {version}\r\n");
            foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
            {
                var name = line.Split(':')[0].Trim();
                if (!new[] { "Proxy-Connection", "Connection", "Keep-Alive" }.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    forwarded.Append(line).Append("\r\n");
                }
            }

            forwarded.Append("Connection: close\r\n\r\n");
            using (var upstream = new TcpClient())
            {
                await upstream.ConnectAsync(uri.Host, uri.Port);
                await Write(upstream.GetStream(), forwarded.ToString());
                await upstream.GetStream().WriteAsync(rest);
                await Pipe(stream, upstream.GetStream());
            }
        }

        /// <summary>
        /// The request line and headers up to the blank line, and the bytes read after it; a null
        /// head when the client closed first.
        /// </summary>
        private static async Task<(string Head, byte[] Body)> ReadHead(NetworkStream stream)
        {
            var read = new MemoryStream();
            var buffer = new byte[8192];
            while (read.Length < 65536)
            {
                var count = await stream.ReadAsync(buffer);
                if (count == 0)
                {
                    return (null, null);
                }

                read.Write(buffer, 0, count);
                var bytes = read.ToArray();
                var text = Encoding.Latin1.GetString(bytes);
                var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0)
                {
                    return (text.Substring(0, end), bytes[(end + 4)..]);
                }
            }

            return (null, null);
        }

        private static Task Write(Stream stream, string text)
        {
            return stream.WriteAsync(Encoding.Latin1.GetBytes(text)).AsTask();
        }

        /// <summary>
        /// Copies both ways until either side closes.
        /// </summary>
        private static async Task Pipe(Stream client, Stream upstream)
        {
            await Task.WhenAny(client.CopyToAsync(upstream), upstream.CopyToAsync(client));
        }
    }
}
