// Stand-in for updater.exe, the app's updater; for local runs only, not the real program. It
// fetches the feed that the URL= line of updater.ini beside it names, says what it got or why it
// couldn't, and installs nothing.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Updater
{
    internal static class Program
    {
        private const string UrlKey = "URL=";

        /// <summary>
        /// The app starts it with /checknow (Check for Updates) and with /silent at each start.
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            var checkNow = args.Contains("/checknow");
            if (!checkNow && !args.Contains("/silent"))
            {
                Console.Error.WriteLine("usage: updater /checknow | /silent");
                return 2;
            }

            var exitCode = await Check();
            if (checkNow && !Console.IsInputRedirected)
            {
                // Keeps the console window open long enough to be read.
                Console.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }

            return exitCode;
        }

        private static async Task<int> Check()
        {
            var ini = Path.Combine(AppContext.BaseDirectory, "updater.ini");
            var url = File.Exists(ini)
                ? File.ReadAllLines(ini).Select(line => line.Trim())
                    .FirstOrDefault(line => line.StartsWith(UrlKey, StringComparison.OrdinalIgnoreCase))?.Substring(UrlKey.Length).Trim()
                : null;
            if (string.IsNullOrEmpty(url))
            {
                Console.WriteLine($"No update check: {ini} has no {UrlKey} line.");
                return 1;
            }

            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    var feed = await http.GetStringAsync(url);
                    Console.WriteLine($"Update feed {url}:");
                    Console.WriteLine(feed);
                    Console.WriteLine("Nothing is installed by this stand-in.");
                    return 0;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException)
            {
                Console.WriteLine($"Could not check for updates at {url}: {ex.Message}");
                return 1;
            }
        }
    }
}
