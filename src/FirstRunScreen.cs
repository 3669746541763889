/*
 * Opens the fixed first-run dashboard page through PageLoader.OpenURL.
 */
namespace FenreNix
{
    class FirstRunScreen
    {
        private const string firstRunURL = "https://blocker-vendor.example/dashboard?utm_campaign=winfirstrun";
        public static void Show()
        {
            PageLoader.OpenURL(firstRunURL);
        }
    }
}
