namespace FenreNix
{
    class BeltaRenurScreen
    {
        private const string beltaRenurURL = "https://blocker-vendor.example/dashboard?utm_campaign=winfirstrun";
        /// <summary>
        /// Opens the dashboard URL, tagged with a first-run campaign parameter, through PageLoader.
        /// </summary>
        public static void Show()
        {
            PageLoader.OpenURL(beltaRenurURL);
        }
    }
}
