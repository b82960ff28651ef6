namespace TelmeVik.Engine
{
    /// <summary>
    /// Enumeration for the distance units used by the engine
    /// </summary>
    public enum ARDistanceUnit
    {
        /// <summary>
        /// Meters is value zero, so an unset DistanceUnit reads as Meters.
        /// </summary>
        Meters,
        Feet,
        Metric = Meters,
        Imperial = Feet
    }
}
