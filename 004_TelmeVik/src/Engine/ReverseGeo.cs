using System.Device.Location;

namespace TelmeVik.Engine
{
    /// <summary>
    /// Fired when the reverse GeoCoding request has completed
    /// </summary>
    public delegate void ReverseGeoAvailableHandler(object sender,ReverseGeoEventArgs args);    
}
