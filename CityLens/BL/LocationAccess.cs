namespace Nokia.CityLens.BL
{
    /// <summary>
    /// Enabled is zero, so an uninitialised value reads as access enabled.
    /// </summary>
    public enum LocationAccess
    {
        Enabled,
        DeviceDisabled,
        AppDisabled
    }

    /// <summary>
    /// Network State change delegate
    /// </summary>
    public delegate void NetworkStateHandler();
}
