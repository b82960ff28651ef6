namespace TelmeVik.Engine
{
    /// <summary>
    /// Event notifies the clients with Building Data availability when the <see cref="TelmeVik.Engine.IAREngine.BuildingDataAvailable"/> value changes
    /// </summary>
    public delegate void BuildingDataAvailabilityChangeHandler();
}
