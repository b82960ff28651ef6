namespace TelmeVik.Engine
{
	/// <summary>
	/// Enumeration for different states that the AR Engine switches between depending up0n
	///  different usage scenarios
	/// </summary>
	public enum EngineState
	{
		/// <summary>
		/// SeekingGPSLocation is zero, the default of an unset EngineState field.
		/// </summary>
		SeekingGPSLocation,
		GPSAcquired,
		POILayoutInProgress,
		MotionAttitudeUpdated,
		DeviceOrientationChanged
	}
}
