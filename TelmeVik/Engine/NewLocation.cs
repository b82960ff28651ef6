using System;
using System.Device.Location;

namespace TelmeVik.Engine 
{
	/// <summary>
	/// Delegate for location change notifications
	/// </summary>
	/// <param name="location">  
	/// The new location of the engine represented in GeoCoordinate format
	/// </param>
	public delegate void NewLocation(GeoCoordinate location);

}
