namespace DeadCenter.Licensing
{
    public static class AppConfig
    {
        /// <summary>
        /// Sent as the User-Agent and as appVersion on every activation.
        /// </summary>
        public const string Version = "1.2.0";
        public const string ReleaseNotes =
            "• While aiming: choose what your crosshair does when you aim (right-click, middle or a side button): hide it, shrink it to just its dot, or switch to another of your crosshairs\n" +
            "• Works with games where one click starts aiming and the next stops it";

        /// <summary>
        /// Must appear in a token's "pr" list, or Verify rejects the token as "wrong product".
        /// </summary>
        public const string Product = "deadcenter";

        /// <summary>Where the product pages and the license server live. Defaults to the real site.
        /// Point it somewhere else without rebuilding:  DEADCENTER_API=http://localhost:3015</summary>
        public static string Website
        {
            get
            {
                string x = System.Environment.GetEnvironmentVariable("DEADCENTER_API");
                // The trailing slash is trimmed so "/api/activate" joins without doubling.
                // Whitespace around the override is trimmed too.
                return (string.IsNullOrWhiteSpace(x) ? DefaultWebsite : x.Trim()).TrimEnd('/');
            }
        }
        public const string DefaultWebsite = "https://solbenor.app";
        public static string BuyUrl => Website + "/deadcenter#pricing";
        public const string DiscordUrl = "https://discord.gg/zJyJxqmWVc";

        // Public key only. The matching private key signs tokens and lives on the server.
        public const string PublicKeyX = "H7sCKSHsyb0ydC0bvK9wgW5tXmsVlR1Gnb2kIaB1nB0";
        /// <summary>
        /// Together with PublicKeyX, base64url coordinates of a P-256 point.
        /// </summary>
        public const string PublicKeyY = "VGWzjIZSQUWgoy3ecpwv1O4F74cd3zL2oh649Hhk-YE";
    }
}
