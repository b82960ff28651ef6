// Stand-in for the phone's network state (Microsoft.Phone.Net.NetworkInformation): what the
// phone program (or a test) says; on, with a network, unless told otherwise.
namespace Microsoft.Phone.Net.NetworkInformation
{
    /// <summary>The phone's data connections.</summary>
    public static class DeviceNetworkInformation
    {
        static DeviceNetworkInformation()
        {
            IsWiFiEnabled = IsCellularDataEnabled = IsNetworkAvailable = true;
        }

        public static bool IsWiFiEnabled { get; set; }
        public static bool IsCellularDataEnabled { get; set; }
        public static bool IsNetworkAvailable { get; set; }

        /// <summary>Host entry point: the phone's data connections switched on or off, all at once.</summary>
        public static void Switch(bool on)
        {
            IsWiFiEnabled = IsCellularDataEnabled = IsNetworkAvailable = on;
        }
    }
}
