/*
 * Maps the user account JSON onto properties by snake_case key. Keys missing from the JSON leave
 * the strings null and the numbers 0. LoggedIn is nullable, so a missing key can be told apart
 * from false.
 */
using Newtonsoft.Json;

namespace FenreNix.Models
{
    public class UserSessionExchange
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Null when the JSON omits logged_in; the bool fields below read false instead.
        /// </summary>
        [JsonProperty("logged_in")]
        public bool? LoggedIn { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("account_type")]
        public string AccountType { get; set; }

        [JsonProperty("sessions_run")]
        public int SessionsRun { get; set; }

        [JsonProperty("strong_mode")]
        public bool StrongMode { get; set; }

        [JsonProperty("timezone_string")]
        public string TimeZoneString { get; set; }

        [JsonProperty("use_twelve_hour_clock")]
        public bool UseTwelveHourClock { get; set; }

        [JsonProperty("subscription_manager")]
        public string SubscriptionManager { get; set; }

        [JsonProperty("intercom_hash")]
        public string IntercomHash { get; set; }

        [JsonProperty("store_session_history")]
        public bool StoreSessionHistory { get; set; }

        /// <summary>
        /// Defaults to 0 when the key is absent, like the other int fields.
        /// </summary>
        [JsonProperty("concluded_sessions_count")]
        public int ConcludedSessionsCOunt {  get; set; }

        [JsonProperty("schedule_removals_remaining")]
        public int ScheduleRemovalsRemaining {  get; set; }

        [JsonProperty("trial_sessions_left")]
        public int TrialSessionsLeft { get; set; }

        [JsonProperty("focus_track_id")]
        public int FocusTrackId { get; set; }

        [JsonProperty("dashboard_theme_preference")]
        public string DashboardThemePreference {  get; set; }
    }
}
