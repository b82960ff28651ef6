namespace TelmeVik.Engine
{
	/// <summary>
	/// Enumeration for Magnetic Sensor (Compass) Calibration states
	/// </summary>
	public enum CalibrationState
	{
		/// <summary>
		/// Calibrated is value zero, so an unset state reads as Calibrated.
		/// </summary>
		Calibrated,
		PartiallyCalibrated,
        Uncalibrated
    }
}
