namespace TelmeVik.Engine 
{
	/// <summary>
	/// Event notifies the clients with Device heading (clockwise angle with true north) change in the 
	/// events published by AR Engine.
	/// </summary>
	public delegate void HeadingChangedHandler(double headingAngle);
	
}
