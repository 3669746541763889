// Stand-in for the app's web API, for tests and local runs; not the real service.
using System;
using System.Net;
using System.Threading;

namespace FreedomApi
{
    /// <summary>
    /// Runs the stand-in alone: dotnet run --project stubs/FreedomApi -- [port], until Ctrl+C.
    /// </summary>
    internal static class Program
    {
        private const int DefaultPort = 5080;

        private static int Main(string[] args)
        {
            int port = DefaultPort;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("usage: FreedomApi [port]   (port 1-65535, default " + DefaultPort + ")");
                return 2;
            }

            using (var stopped = new ManualResetEventSlim(false))
            using (var server = new FreedomApiServer(port) { Log = Console.Out })
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };

                try
                {
                    server.Start();
                }
                catch (HttpListenerException ex)
                {
                    Console.Error.WriteLine("cannot listen on " + server.BaseUrl + ": " + ex.Message);
                    return 1;
                }

                Console.WriteLine("FreedomApi stand-in listening on " + server.BaseUrl + " (Ctrl+C to stop)");
                stopped.Wait();
            }

            return 0;
        }
    }
}
