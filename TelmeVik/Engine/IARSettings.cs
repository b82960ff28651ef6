using System.Xml.Serialization;

namespace TelmeVik.Engine
{
    /// <summary>
    /// Tunable engine settings. Refresh rates are in milliseconds, matching the like-named
    /// IAREngine properties. FixedGPSEnable selects the point given by FakeGPSFixedLatitude and
    /// FakeGPSFixedLongitude, while FakeGPSRouteFile names a route file. SeperateFurthestPOIs and
    /// DeleteFurthestPOIs both act on POIs beyond POIDiscardDistanceLimit: the first gives them
    /// their own far plane and the second drops them before they reach the engine. As the device
    /// tilts, the far plane begins to show at TransitionPitchAngleStart and is fully visible at
    /// TransitionPitchAngleEnd, so Start is reached before End. RecheckCoverageDistance,
    /// TileDownloadTimer, the two JV URLs and PlacesBaseUrl have no setter, so callers of this
    /// interface can only read them.
    /// </summary>
    public interface IARSettings
    {
        /// <summary>
		/// This property stores the Compass Calibration threshold
		/// </summary>
		int CompassCalibrationThreshold { get; set; }

		/// <summary>
		/// This property stores the Compass Partial Calibration threshold
		/// </summary>
		int CompassPartialCalibrationThreshold { get; set; }

        /// <summary>
		/// Indicates the refresh rate (in milliseconds) of the Compass
		/// </summary>
		int CompassRefreshRate { get; set; }

		/// <summary>
		/// Indicates the refresh rate (in milliseconds) of the Motion Sensor
		/// </summary>
		int MotionRefreshRate { get; set; }

		/// <summary>
		/// This property stores whether the Fake GPS is enabled
		/// </summary>
		bool FakeGPSEnable { get; set; }

        /// <summary>
        /// This property stores wether a fixed location, set below, should be used instead of GPS
        /// </summary>
        bool FixedGPSEnable { get; set; }

		/// <summary>
		/// Latitude of the fixed fake location
		/// </summary>
		double FakeGPSFixedLatitude { get; set; }

		/// <summary>
		/// Longitude of the fixed fake location
		/// </summary>
		double FakeGPSFixedLongitude { get; set; }

		/// <summary>
		/// Route File Name is stored in this property
		/// </summary>
		string FakeGPSRouteFile { get; set; }

		/// <summary>
		/// This property stores the distance by which the engine will move the synthesized location
		/// </summary>
		int RecheckCoverageDistance { get; }

		/// <summary>
		/// This property stores the minimum POI required by the Engine to process
		/// </summary>
		int MinimumPOIFetchCount { get; set; }

		/// <summary>
		/// This property stores the distance beyond which the POIs will not be sent by the Server
		/// </summary>
		int POIDiscardDistanceLimit { get; set; }

        /// <summary>
        /// This property stores the animation duration when switching between AR and Map
        /// </summary>
        int AnimationDuration { get; set; }

		/// <summary>
		/// This property holds the reverse geocoder service's URL
		/// </summary>
		string ReverseGeoServiceUrl { get;set; }

        /// <summary>
        /// This property stores the BaseUrl for the JV Server
        /// </summary>
        string JVBaseUrlPackageNew { get; set; }

        /// <summary>
        /// This property stores the BaseUrl for the JV Server
        /// </summary>
        string JVBaseUrlIndex { get; set; }

        /// <summary>
		/// This property stores the trigger for Occlusion feature
		/// </summary>
		bool OcclusionFeatureEnabled { get; set; }

        /// <summary>
		/// This property stores the value of the OcclusionStatusCachingEnabled
		/// </summary>
        bool OcclusionStatusCachingEnabled { get; set; }

		/// <summary>
		/// Tile Download Timer
		/// </summary>
		int TileDownloadTimer { get; }

		 /// <summary>
		/// This property stores the maximum number of Tiles the AR Engine will download
		/// </summary>
		int OcclusionTilesToDownload { get; set; }

		/// <summary>
		/// This property tell the occlusion engine the minimum number of buildings that should be available per tile.
		/// </summary>
		int OcclusionBuildingCountToOcclude { get; set; }

		/// <summary>
		/// This property tell the occlusion engine whether it should discard all the POIs that are beyond certain distance.
		/// </summary>
		bool OcclusionEnablePoiDistanceFiltering { get; set; }

		/// <summary>
		/// This property tell the occlusion engine the maximum distance upto which POIs should be considered.
		/// </summary>
		int OcclusionDistanceFilter { get; set; }
        /// <summary>
        /// This property disables/enables the occlusion checkbox
        /// </summary>
		bool OcclusionExecuteOcclusionFunctionality { get; set;}

		/// <summary>
		/// This property stores the base URL of the places service
		/// </summary>
		string PlacesBaseUrl { get;	}

        /// <summary>
        /// This property stores the vertical pitch angle of the device at which the far plane starts showing and gradually becomes 
        /// visible after that
        /// </summary>
        double TransitionPitchAngleStart { get; set; }

        /// <summary>
        /// This property stores the vertical pitch angle of the device at which the entire far plane is visible
        /// </summary>
        double TransitionPitchAngleEnd { get; set; }

        
        /// <summary>
        /// This property stores whether POIs which are beyond the intially configured discard distance limit should have a separate far plane
        /// </summary>
        bool SeperateFurthestPOIs { get; set; }

        /// <summary>
        /// Whether POIs beyond the configured discard limit distance should be ignored altogether and not delivered to the Engine
        /// </summary>
        bool DeleteFurthestPOIs { get; set; }

    }

    /// <summary>
    /// Internal view that adds IsolateFurthestPOIs. It is read-only here, unlike the settable
    /// SeperateFurthestPOIs and DeleteFurthestPOIs of the public interface.
    /// </summary>
    internal interface IARSettingsInternal : IARSettings
    {
        /// <summary>
        /// This property stores wether POIs beyond the actively set discard distance limit should be ignored
        /// </summary>
        bool IsolateFurthestPOIs { get; }    
    }
}
