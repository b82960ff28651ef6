using System;

namespace TelmeVik.Engine 
{
	/// <summary>
	/// Delegate for AREngine OnError callback
	/// </summary>
	/// <param name="error">error value</param>
	public delegate void EngineErrorHandler(ARErrors error);

}
