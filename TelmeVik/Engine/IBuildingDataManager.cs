using System;
using System.Device.Location;
using System.Collections.ObjectModel;

namespace TelmeVik.Engine 
{ 
	/// <summary>
	/// Interface to a BuildingDataManager class.  In order to replace the component with a different
	/// implementation - fake, that is for instance - the new component must implement this interface. 
	/// </summary>
	internal interface IBuildingDataManager
	{
        /// <summary>
		///  Returns coverage origin. 
		/// </summary>
		GeoCoordinate getOrigin();

        /// <summary>
		/// Returns the building data for the input location based on the tile membership.
		/// </summary>
		Collection<TileCollectionOfBuildings> getBuildingSet(GeoCoordinate currentLocation);

        /// <summary>
		/// Update System for new country/position.	
		/// </summary>
		void updateSystem(GeoCoordinate loc);

		// Adding Events
		event BuildingDataManager.SystemUpdatedHandler SystemUpdated;

        /// <summary>
        /// These handler types are nested in BuildingDataManager, so every implementation depends
        /// on that class.
        /// </summary>
        event BuildingDataManager.CentralTileAvailableHandler CentralTileAvailable;

        event BuildingDataManager.OcclusionStatusAvailableHandler OcclusionStatusAvailable;

        /// <summary>
		/// Called by Fileload Manager after downloading a tile.
		/// </summary>
		void dataRequestCompleted(TileId tileId, bool successful, int httpStatusCode);

        /// <summary>
        /// elementCount is passed beside the byte array, so it is not taken from the array length.
        /// </summary>
        bool addCs3d(String bldName, TileId tileId, byte[] data, int elementCount);

        /// <summary>
        /// Pairs a status text with its outcome flag.
        /// </summary>
        void LogStatus(string status, bool success);
    }
}
