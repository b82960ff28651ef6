using System.Device.Location;

namespace TelmeVik.Engine
{
    /// <summary>
    /// Interface for reverse geocoder implementations.
    /// </summary>
	public interface IReverseGeoCoder
	{
		/// <summary>
		/// This event is fired when the ReverseGeoCode is become available
        /// </summary>
        event ReverseGeoAvailableHandler ReverseGeoEvent;

		/// <summary>
		/// This function gets the ReverseGeoCode for inputed location. On completion it will fire ReverseGeoEvent
		/// </summary>
		/// <param name="location"> 
		/// location to parse out address for
		/// </param>
		void ReverseGeoCode(GeoCoordinate location);
    }

    /// <summary>
    /// Interface of the reverse geocoder inside the AR framework.
    /// </summary>
    internal interface IReverseGeoCoderInternal : IReverseGeoCoder
    {
    }
}
