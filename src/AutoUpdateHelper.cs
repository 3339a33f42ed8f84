namespace AutoUpdateHelper
{
    /// <summary>
    /// What the caller sets before it shows Form_NewVersionAvailable.
    /// </summary>
    public static class AutoUpdateHelper
    {
        /// <summary>
        /// Shown as the popup's title, for example "MyApp 1.2.0".
        /// </summary>
        public static string ProductNameVersion { get; set; }

        /// <summary>
        /// Shown in the popup's changelog box.
        /// </summary>
        public static string Changelog { get; set; }

        /// <summary>
        /// Address of the update archive (a zip) that Download! fetches.
        /// </summary>
        public static string UpdateFileUrl { get; set; }
    }
}
