/*
 * Holds one HttpClient for the whole process, built once in the static constructor and returned by
 * Get, so all callers share its connections and default headers.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using FenreNix.Utilities;

namespace FenreNix
{
    public static class HttpClientFactory
    {
        private static readonly HttpClient httpClient;

        static HttpClientFactory()
        {
            httpClient = new HttpClient();
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            var userAgent = $"Freedom/{version}";
            try
            {
                userAgent += $" ({Environment.OSVersion} - {WindowsVersionUtility.GetWindowsVersion()})";
            }
            catch
            {
                userAgent += " (Windows)";
            }

            // Relative request paths resolve against this base; the 20-second timeout below
            // applies to every request.
            httpClient.BaseAddress = new Uri(RemoteConfig.FreedomURI);
            httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            httpClient.Timeout = TimeSpan.FromSeconds(20);
        }

        public static HttpClient Get() => httpClient;
    }
}
