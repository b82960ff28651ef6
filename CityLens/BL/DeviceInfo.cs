namespace Nokia.CityLens.BL
{
    /// <summary>
    /// Facts about the application and the device it runs on.
    /// </summary>
    public static class DeviceInfo
    {
        /// <summary>
        /// Gets the application's version.
        /// </summary>
        public static string CityLensVersionId
        {
            get { return typeof(App).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// Gets whether the device is the emulator: it is not.
        /// </summary>
        public static bool DeviceIsSimulator
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Parts of the sync service's customer key and secret (see Utility.Date1 and Date2).
    /// </summary>
    public static class AppConstants
    {
        public const string Time1 = "";
        public const string Time2 = "";
    }
}
