// Stand-in for the phone's device information (Microsoft.Phone.Info): this process's memory use.
namespace Microsoft.Phone.Info
{
    using System.Diagnostics;

    /// <summary>Facts about the device and the running application.</summary>
    public static class DeviceExtendedProperties
    {
        /// <summary>ApplicationCurrentMemoryUsage and ApplicationPeakMemoryUsage in bytes (long); else null.</summary>
        public static object GetValue(string propertyName)
        {
            Process process = Process.GetCurrentProcess();
            switch (propertyName)
            {
                case "ApplicationCurrentMemoryUsage":
                    return process.WorkingSet64;
                case "ApplicationPeakMemoryUsage":
                    return process.PeakWorkingSet64;
                default:
                    return null;
            }
        }
    }
}
