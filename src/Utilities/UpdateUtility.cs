using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using FenreNix.Controllers;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Serilog;
using _Task = Microsoft.Win32.TaskScheduler.Task;
using System.Net.Http;

namespace FenreNix.Utilities
{
    /// <summary>
    /// The update channel
    /// </summary>
    public enum UpdateChannel
    {
        Stable,
        Beta
    }

    /// <summary>
    /// The update channel result
    /// </summary>
    public enum UpdateChannelResult
    {
        /// <summary>
        /// Applied, Declined and Failed are the possible results of switching to an update channel.
        /// </summary>
        Applied,
        Declined,
        Failed
    }

    /// <summary>
    /// Chooses the feed that updater.exe reads from the URL= line of updater.ini beside the
    /// executable. Rewriting it needs elevation, so Apply runs this executable elevated with the
    /// set-channel argument.
    /// </summary>
    public static class UpdateChannelManager
    {
        public const string SetChannelArgument = "--set-update-channel";
        private const string UrlKey = "URL=";
        private const int ErrorCancelled = 1223;

        private static string ConfigPath => Path.Combine(AppContext.BaseDirectory, Common.UpdaterConfigFileName);

        /// <summary>
        /// Null when updater.ini or its URL line is missing, or the URL is neither feed.
        /// </summary>
        public static UpdateChannel? InstalledChannel()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return null;
                }

                var url = File.ReadAllLines(ConfigPath)
                    .Select(it => it.Trim())
                    .FirstOrDefault(it => it.StartsWith(UrlKey, StringComparison.OrdinalIgnoreCase))
                    ?.Substring(UrlKey.Length).Trim();
                if (url == Common.StableUpdateFeedURI)
                {
                    return UpdateChannel.Stable;
                }
                if (url == Common.BetaUpdateFeedURI)
                {
                    return UpdateChannel.Beta;
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "Could not read " + Common.UpdaterConfigFileName);
            }
            return null;
        }

        public static UpdateChannelResult Apply(UpdateChannel channel)
        {
            if (InstalledChannel() == channel)
            {
                return UpdateChannelResult.Applied;
            }

            try
            {
                var startInfo = new ProcessStartInfo(Environment.ProcessPath, $"{SetChannelArgument} {channel}")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0 ? UpdateChannelResult.Applied : UpdateChannelResult.Failed;
                }
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
            {
                // The elevation prompt was refused.
                return UpdateChannelResult.Declined;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when switching the update channel");
                return UpdateChannelResult.Failed;
            }
        }

        /// <summary>
        /// Handles "--set-update-channel Stable|Beta" by rewriting the URL line, with exit code 0
        /// on success and 1 on failure. Any other arguments are not handled and give false.
        /// </summary>
        public static bool TryHandleSetChannelArgument(string[] args, out int exitCode)
        {
            exitCode = 0;
            var index = Array.IndexOf(args, SetChannelArgument);
            if (index < 0)
            {
                return false;
            }

            exitCode = 1;
            if (index + 1 < args.Length && Enum.TryParse(args[index + 1], true, out UpdateChannel channel))
            {
                try
                {
                    var feed = UrlKey + (channel == UpdateChannel.Beta ? Common.BetaUpdateFeedURI : Common.StableUpdateFeedURI);
                    var lines = File.ReadAllLines(ConfigPath).ToList();
                    var urlLine = lines.FindIndex(it => it.Trim().StartsWith(UrlKey, StringComparison.OrdinalIgnoreCase));
                    if (urlLine < 0)
                    {
                        lines.Add(feed);
                    }
                    else
                    {
                        lines[urlLine] = feed;
                    }
                    File.WriteAllLines(ConfigPath, lines);
                    Log.Information($"Update channel set to {channel}");
                    exitCode = 0;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error when writing " + Common.UpdaterConfigFileName);
                }
            }
            return true;
        }

        /// <summary>
        /// Starts the updater to check for an update now.
        /// </summary>
        public static void CheckForUpdates()
        {
            try
            {
                Process.Start(Common.UpdaterPath, "/checknow").Close();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when running the updater");
            }
        }
    }
}
