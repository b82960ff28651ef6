// Stands in for the phone maker's registry utility library (NokiaRegistryUtils): tells whether the
// phone runs a China firmware. Here that is false unless the phone program says otherwise.
namespace NokiaRegistryUtils
{
    /// <summary>
    /// Reads facts about the phone's firmware.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// Gets or sets whether the phone is taken for a China firmware (set by the phone program).
        /// </summary>
        public static bool ChinaFirmware { get; set; }

        /// <summary>
        /// Whether the phone runs a China firmware.
        /// </summary>
        public static bool IsChinaFirmware()
        {
            return ChinaFirmware;
        }
    }
}
