namespace Nokia.CityLens.BL
{
    /// <summary>
    /// Represents a Data credentials configuration
    /// </summary>
    internal class Credentials
    {
        /// <summary>
        /// Gets or sets the FB credential.
        /// </summary>
        public string FacebookCredential { get; set; }

        /// <summary>
        /// Gets or sets the HOA client identifier.
        /// </summary>
        public string HOAClientId { get; set; }
    }
}
