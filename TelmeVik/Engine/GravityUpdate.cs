/*
 * Declares a callback carrying three gravity components, Gx, Gy and Gz.
 */
namespace TelmeVik.Engine 
{
	public delegate void GravityUpdate(double Gx, double Gy, double Gz);
}
