using Microsoft.Xna.Framework;

using System.Device.Location;
using System.Collections.ObjectModel;

using TelmeVik.Model;

namespace TelmeVik.View
{
    /// <summary>
	/// The state of the host application.
	/// </summary>
	public enum State : int
	{
		/// <summary>
		/// The default application 
		/// </summary>
		None = 0,

		/// <summary>
		/// Host is inside the a map view.
		/// </summary>
		inMap = 1,

		/// <summary>
		/// Host view is between map and AR views.
		/// </summary>
		inTransition = 2,

		/// <summary>
		/// Host is in AR mode.
		/// </summary>
		inAR = 3,

		/// <summary>
		/// The AR view as the host application names it (inAR).
		/// </summary>
		Expanded = inAR,

		/// <summary>
		/// The map view as the host application names it (inMap).
		/// </summary>
		MapView_2D = inMap,

		/// <summary>
		/// Between map and AR views, as the host application names it (inTransition).
		/// </summary>
		Navigate = inTransition
	}

    /// <summary>
    /// Interface for augmented reality view implementations.
    /// </summary>
    public interface IARView
    {
		/// <summary>
		/// Gets or sets the ARItems.
		/// </summary>
		Collection<ARItem> ARItems { get; set; }

		/// <summary>
		/// Gets or sets the rotation matrix.
		/// </summary>
		Matrix RotationMatrix { get; set; }

		/// <summary>
		/// Gets or sets the current location.
		/// </summary>
		GeoCoordinate Location { get; set; }

		/// <summary>
		/// Gets or sets the heading.
		/// </summary>
		///
		double Heading { get; set; }
    }
}
