using System;

using System.Device.Location;
using System.Collections.Generic;

using Microsoft.Phone.Controls;

namespace TelmeVik.Engine 
{
	/// <summary>
	/// Interface to a base engine class.  In order to replace the Engine with a different
	/// implementation - fake, that is for instance - the new engine must implement this interface. 
	/// </summary>
	internal interface IAREngineInternal : IAREngine
	{
        /// <summary>
        /// Magnetic sensor (Compass) Calibration state
        /// </summary>
        CalibrationState CompassCalibrated { get; }

        /// <summary>
		/// Flag to indicate that building data is available
		/// </summary>
        new bool BuildingDataAvailable { get; set; }

		/// <summary>
		/// Flag to indicate that the building data corresponding to the center of the screen - POI location - 
		/// is available and the engine can start computing occlusion cues
		/// </summary>
        new bool CenterTileAvailable { get; set; }

		/// <summary>
		/// Flag to indicate that the POI are not occluded and the client can use the ARItems obtained
		/// for displaying
		/// </summary>
        new bool NonOccludedPOIsAvailabile { get; set; }

		/// <summary>
		/// Callback on status change of Occlusion computation
		/// </summary>
		/// <param name="status"> 
		/// Current occlusion string status
		/// </param>
        void NotifyOcclusionStatusChange(string status);

        /// <summary>
        /// Callback to perform the calculations for each ARItem
        /// </summary>
        void ComputeDistancesAndAzimuth();
        
		/// <summary>
		/// This properly stores a dictionary of directives that is used to perform queries
		/// in order to fetch ARItems from different sources
		/// </summary>
        new Dictionary<string, Object> QueryDirectives { set; }
    }

}
