/*
 * Holds process-wide, settable defaults for two base URIs and an offer code.
 */
namespace FenreNix {
    public static class RemoteConfig {
        public static string FreedomURI { get; set; } = "https://vendor.example/";
        public static string FreedomMessengerURI { get; set; } = "https://messenger.vendor.example/";
        public static string TrialCompletedOfferCode { get; set; } = "7SESSIONS";
    }
}
