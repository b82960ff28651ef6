using System;

namespace Nokia.CityLens.UI
{
    /// <summary>
    /// The terms-of-service step of the first launch: when it was loaded (for the debug load time).
    /// </summary>
    public static class TermsOfService
    {
        /// <summary>
        /// When the terms of service were loaded; MinValue while never shown.
        /// </summary>
        public static DateTime tosLoaded = DateTime.MinValue;
    }
}
