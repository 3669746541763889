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
}
