using System;
using System.IO;
using FenreNix.Models;
using Newtonsoft.Json;
using Serilog;

namespace FenreNix.Utilities
{
    /// <summary>
    /// Keeps the last polled session status on disk with the time it was saved, so blocking can
    /// resume after a restart before the service answers.
    /// </summary>
    public static class SessionCacheUtility
    {
        internal static readonly string CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltaren", "session-cache.json");

        private class CachedSessionStatus
        {
            public DateTime SavedAt { get; set; }
            public SessionStatus Status { get; set; }
        }

        public static void Save(SessionStatus status)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(CachePath, JsonConvert.SerializeObject(new CachedSessionStatus { SavedAt = DateTime.UtcNow, Status = status }));
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when saving the session cache");
            }
        }

        /// <summary>
        /// The cached status with Duration set to the seconds left now, or null when nothing is
        /// cached or the cached session has ended.
        /// </summary>
        public static SessionStatus Get()
        {
            try
            {
                if (!File.Exists(CachePath))
                {
                    return null;
                }

                var cached = JsonConvert.DeserializeObject<CachedSessionStatus>(File.ReadAllText(CachePath));
                var status = cached?.Status;
                if (status == null)
                {
                    return null;
                }

                status.Duration = Math.Floor(status.Duration - (DateTime.UtcNow - cached.SavedAt).TotalSeconds);
                return status.Duration > 0 ? status : null;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when reading the session cache");
                return null;
            }
        }

        public static void Purge()
        {
            try
            {
                File.Delete(CachePath);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when purging the session cache");
            }
        }
    }
}
