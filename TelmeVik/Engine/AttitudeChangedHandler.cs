namespace TelmeVik.Engine 
{
	/// <summary>
	/// Event notifies the clients with Device tilt(Pitch and Roll) along with the Yaw angle change in the 
	/// events published by AR Engine.
	/// </summary>
	public delegate void AttitudeChangedHandler(float pitch, float roll, float yaw);
}
