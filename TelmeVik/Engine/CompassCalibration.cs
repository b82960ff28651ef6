using System;

namespace TelmeVik.Engine 
{
	/// <summary>
	/// Delegate for CompassCalibration event
	/// </summary>
	/// <param name="calibrationState">  
	/// Enumeration that indicates if the magnetic sensor is "calibrated", "partially-calibrated" or "not calibrated"
	/// </param>
	public delegate void CompassCalibration(CalibrationState calibrationState);
}
