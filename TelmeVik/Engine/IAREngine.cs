using System;

using System.Device.Location;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Phone.Controls;
using TelmeVik.Model;

namespace TelmeVik.Engine 
{
    /// <summary>
    /// Interface to a base engine class.  In order to replace the Engine with a different
    /// implementation - fake, that is for instance - the new engine must implement this interface. 
    /// </summary>
    public interface IAREngine
    {
		/// <summary>
		/// This property stores the debug log label
        /// <remarks>
        /// It's used for debugging purposes to label the debug output sent to the diagnostic "Output" window.
        /// This way, if there are more than one app instances running we can tell from the debug msg which instance is which.
        /// </remarks>
		/// </summary>
		string DebugLabel { get; set; }

		/// <summary>
		/// To set and get the location of the engine which is represented by the GeoCoordinate class
		/// </summary>
        GeoCoordinate Location { get; set; }

		/// <summary>
		/// This property stores the list of extracted ARItems 
		/// </summary>
        Collection<ARItem> ARItems { get; }

		/// <summary>
		/// This property stores the list of the filters applied to the occlusion engine
		/// </summary>
        ObservableCollection<IARItemFilter> ARItemFilters { get; }

		/// <summary>
		/// Stores the ARDistanceUnit used by the engine - Meters or Feet
		/// </summary>
        ARDistanceUnit DistanceUnit { get; set; }

		/// <summary>
		/// This property stores the RotationMatrix of the last computed Attitude
		/// </summary>
        Matrix RotationMatrix { get; set; }

		/// <summary>
		/// Float value corresponding to the last computed Roll angle
		/// </summary>
        float Roll { get; }

		/// <summary>
		/// Float value corresponding to the last computed Pitch angle
		/// </summary>
        float Pitch { get; }

		/// <summary>
		/// Double value corresponding to the last computed Yaw angle
		/// </summary>
        double CurrentHeading { get; }

		/// <summary>
		/// Flag to mark POI points in China
		/// </summary>
        bool LocationInChina { get; set; }

		/// <summary>
		/// Flag to indicate that building data is available
		/// </summary>
        bool BuildingDataAvailable { get; }

		/// <summary>
		/// Flag to indicate that the building data corresponding to the center of the screen - POI location - 
		/// is available and the engine can start computing occlusion cues
		/// </summary>
        bool CenterTileAvailable { get; }

		/// <summary>
		/// Flag to indicate that the POI are not occluded and the client can use the ARItems obtained
		/// for displaying
		/// </summary>
        bool NonOccludedPOIsAvailabile { get; }

		/// <summary>
		/// Current occlusion status of the engine indicated by a string variable
		/// </summary>
        string OcclusionStatus { get; }

		/// <summary>
		/// Flag to indicate whether the device location is enabled
		/// </summary>
        bool DeviceLocationEnabled { get; }

		/// <summary>
		/// Nearest distance of the ARItem lying within the field of view of the current location of the device
		/// </summary>
        int DistanceNearest { get; }

		/// <summary>
		/// Farthest distance of the ARItem lying within the field of view of the current location of the device
		/// </summary>
        int DistanceFarthest { get; }

		/// <summary>
		/// Double value indicating the accuracy with which the current heading is being displayed.
		/// </summary>
        double CompassHeadingAccuracy { get; }

	    /// <summary>
		/// Indicates the refresh rate (in milliseconds) of the Compass
		/// </summary>
        int CompassRefreshRate { get; set; }

		/// <summary>
		/// Indicates the refresh rate (in milliseconds) of the Motion Sensor
		/// </summary>
        int MotionRefreshRate { get; set; }


        /// <summary>
        /// This event is fired when the compass sensor is changed based on current calibration state.
        /// This event is also fired when the compass sensor is refreshed.
        /// </summary>
        event CompassCalibration CompassCalibrationChange;

        /// <summary>
        /// This event is fired when the ARItems are updated by fetching unoccluded POIs from
        /// the server
        /// </summary>
        event ARItemsUpdate ARItemsUpdated;

		/// <summary>
		/// This event is fired when the device Pitch and Roll values are updated by motion sensor
		/// </summary>
        event AttitudeChangedHandler AttitudeChanged;

		/// <summary>
		/// This event is fired when the device heading is changed by compass sensor
		/// </summary>
        event HeadingChangedHandler HeadingChanged;

		/// <summary>
		/// This event is fired when the BuildingDataAvailable flags is toggled
		/// </summary>
        event BuildingDataAvailabilityChangeHandler BuildingDataAvailabilityChanged;

		/// <summary>
		/// This event is fired when the AvailableOfNonOccludedPOIs flags is toggled
		/// </summary>
        event AvailabilityOfNonOccludedPOIsChangeHandler AvailabilityOfNonOccludedPOIsChanged;

		/// <summary>
		/// This event is fired when the OcclusionStatus string has changed
		/// </summary>
        event OcclusionStatusChangeHandler OcclusionStatusChanged;

		/// <summary>
		/// Called when the stored value of Occlusion status is being recomputed
		/// </summary>
        void OcclusionFlagChanged();

		/// <summary>
		/// This event is fired when the engine encounters any error
		/// </summary>
        event EngineErrorHandler OnError;


		/// <summary>
		/// This function initializes the engine and Starts all the sensors and extraction functions needed
        /// to fetch and process ARItems
		/// </summary>
        void Start();

		/// <summary>
		/// This function stops all the underlying processes and halts the engine from providing
		/// any further updates
		///
		/// DO NOT CALL STOP() WITHOUT CALLING START() BEFORE
		/// </summary>
        void Stop();

		/// <summary>
		/// This function clears the current set of ARItems from the engine
		/// </summary>
        void ClearItemList();

		/// <summary>
		/// Error handler function of the Engine
		/// </summary>
		/// <param name="error"> 
		/// Error value
		/// </param>
        void ErrorHandler(ARErrors error);

		/// <summary>
		/// This function takes a collection of ARItems obtained from a preferable source
		/// and adds them to the current Engine context after extracting valid/required entries
		/// </summary>
		/// <param name="itemList"> 
		/// A collection of ARItems obtained from a preferable source
		/// </param>
		/// <param name="queryDirectives"> 
		/// Directives used to fetch the ARItems from the server
		/// </param>
        void SetItemList(Collection<ARItem> itemList, Dictionary<string, Object> queryDirectives=null);

		/// <summary>
		/// This function registers a callback with the engine to be called when the synthesized location
		/// has moved the distance specified in the initial parameterization.
		///
		/// Alternatively, a difference setting to specify "invocation immediately" may specify the callback
		/// to be invoked immediately.
		/// </summary>
		/// <param name="callBack"> 
		/// Callback function that should be called by the engine
		/// </param>
		/// <param name="distance"> 
		/// Distance that the callback should be invoked by
		/// </param>
		/// <param name="distanceUnit"> 
		/// Distance Units for the registered callback distance
		/// </param>
		/// <param name="invokeImmediately"> 
		/// Boolean flay indicating callback invoked immediately or not
		/// </param>
        void NotifyLocationChange(
			NewLocation         callBack, 
			double              distance, 
			ARDistanceUnit      distanceUnit,
			bool				invokeImmediately = true);

		/// <summary>
		/// This function registers a callback with the engine to be called when the synthesized location
		/// has moved the distance specified in the initial parameterization.
		///
		/// Alternatively, a difference setting to specify "invocation immediately" may specify the callback
		/// to be invoked immediately.
		/// </summary>
		/// <param name="callBack"> 
		/// Callback function that should be called by the engine
		/// </param>
		/// <param name="distance"> 
		/// Distance that the callback should be invoked by
		/// </param>
		/// <param name="invokeImmediately"> 
		/// Boolean flay indicating callback invoked immediately or not
		/// </param>
        void NotifyLocationChange(
			NewLocation			callBack, 
			double				distance, 
			bool				invokeImmediately = true);  // invokes callback immediately

		/// <summary>
		/// This properly stores a dictionary of directives that is used to perform queries
		/// in order to fetch ARItems from different sources
		/// </summary>
		Dictionary<string, Object> QueryDirectives { get; set; }

		/// <summary>
		/// Indicates Whether to honor motion
		/// </summary>
		bool IgnoreMotion { get; set; }

		/// <summary>
		/// Flag to indicate that the culture of the device is right-to-left
		/// </summary>
        bool IsCultureRTL { get; }

		/// <summary>
		/// Property to access the current device orientation
		/// </summary>
        PageOrientation DeviceOrientation { get; }

		/// <summary>
		/// Internal refresh function
		/// </summary>
        void Refresh();

    }
}
