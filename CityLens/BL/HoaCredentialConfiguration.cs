using System.Collections.Generic;

namespace Nokia.CityLens.BL
{
    /// <summary>
    /// Represents a credentials configuration wrapper for HOA credentials.
    /// </summary>
    internal static class HoaCredentialConfiguration
    {
        /// <summary>
        /// Get credentials object filled up with corresponding app ID credentials.
        /// </summary>
        /// <param name="appId">App ID to whom credentials are corresponded.</param>
        /// <returns>Credentials object.</returns>        
        internal static Credentials GetCredentialsById(string appId)
        {
            // City-Lens
            Credentials defaultCredentials = new Credentials()
            {
                FacebookCredential = "FACEBOOK_APP_ID_BETA",
                HOAClientId = "HOA_CLIENT_ID_BETA"
            };

            // The dictionary is rebuilt on every call, so lookups return fresh Credentials objects
            // except for the shared default entry.
            var credentialPerId = new Dictionary<string, Credentials>()
            {
                // FoodCapital
                { "b0a0ac22-cf9e-45ba-8120-815450e2fd71", new Credentials()
                            {
                                FacebookCredential = "FACEBOOK_APP_ID",
                                HOAClientId = "HOA_CLIENT_ID"
                            } },
                { "9477355d-47c9-4257-aeef-64cc77bfc600", defaultCredentials }
            };

            // An unknown app ID falls back to the default credentials rather than failing; a null
            // appId throws from ContainsKey.
            return credentialPerId.ContainsKey(appId) ? credentialPerId[appId] : defaultCredentials;
        }
    }
}
