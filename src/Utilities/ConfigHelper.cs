using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace FenreNix.Utilities
{
    public static class ConfigHelper
    {
        private class RemoteConfigFile
        {
            public string FreedomURI { get; set; }
            public string FreedomMessengerURI { get; set; }
            public string TrialCompletedOfferCode { get; set; }
        }

        /// <summary>
        /// Reads the remote config (from the RemoteConfigURI setting when it is set) and sets each
        /// RemoteConfig value that it holds. On any failure the defaults stay. Uses its own client,
        /// since HttpClientFactory fixes its base address on first use.
        /// </summary>
        public static async Task LoadConfig()
        {
            try
            {
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var configURI = Properties.Settings.Default.RemoteConfigURI;
                    var content = await httpClient.GetStringAsync(string.IsNullOrEmpty(configURI) ? Common.FreedomRemoteConfigURI : configURI);
                    var config = JsonConvert.DeserializeObject<RemoteConfigFile>(content);
                    if (!string.IsNullOrEmpty(config?.FreedomURI))
                    {
                        RemoteConfig.FreedomURI = config.FreedomURI;
                    }
                    if (!string.IsNullOrEmpty(config?.FreedomMessengerURI))
                    {
                        RemoteConfig.FreedomMessengerURI = config.FreedomMessengerURI;
                    }
                    if (!string.IsNullOrEmpty(config?.TrialCompletedOfferCode))
                    {
                        RemoteConfig.TrialCompletedOfferCode = config.TrialCompletedOfferCode;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Could not load the remote config; keeping the defaults");
            }
        }
    }
}
