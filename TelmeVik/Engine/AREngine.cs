namespace TelmeVik.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using Microsoft.Devices.Sensors;
    using Microsoft.Phone.Controls;
    using Microsoft.Xna.Framework;
    using TelmeVik.Model;

    /// <summary>
    /// The AR engine: turns location fixes, compass and motion readings and a list of items into
    /// distances, bearings, occlusion flags and events. Fixes and readings are handled on the UI
    /// thread (Deployment.Current.Dispatcher), where the engine's events are raised.
    /// </summary>
    public class AREngine : IAREngineInternal
    {
        /// <summary>
        /// Pitch (degrees) under which the device counts as lying flat: DeviceOrientation None.
        /// </summary>
        private const float FlatPitch = 20;

        private static IAREngineInternal instance;

        private readonly Dictionary<NewLocation, LocationCallback> locationCallbacks = new Dictionary<NewLocation, LocationCallback>();
        private readonly NokiaBuildingFetcher buildingFetcher = new NokiaBuildingFetcher();
        private readonly POIOcclusionFilter occlusionFilter = new POIOcclusionFilter();
        private GeoCoordinate lastCoverageCheck = GeoCoordinate.Unknown;
        private GeoCoordinateWatcher watcher;
        private Motion motion;
        private Compass compass;
        private bool buildingDataAvailable;
        private bool nonOccludedPOIsAvailabile;

        /// <summary>
        /// A location callback and where it was last called (or registered).
        /// </summary>
        private class LocationCallback
        {
            public double Meters;
            public GeoCoordinate Last;
        }

        private AREngine()
        {
            Location = GeoCoordinate.Unknown;
            ARItems = new Collection<ARItem>();
            ARItemFilters = new ObservableCollection<IARItemFilter>();
            DebugLabel = string.Empty;
            CompassRefreshRate = ARSettings.DefaultInstance.CompassRefreshRate;
            MotionRefreshRate = ARSettings.DefaultInstance.MotionRefreshRate;
            buildingFetcher.BuildingDataAvailable += isAvailable => Dispatch(() =>
            {
                BuildingDataAvailable = isAvailable;
                BuildingDataManager.DefaultInstance.updateSystem(Location);
            });
            BuildingDataManager.DefaultInstance.CentralTileAvailable += isAvailable => CenterTileAvailable = isAvailable;
            BuildingDataManager.DefaultInstance.SystemUpdated += () => Dispatch(Refresh);
            BuildingDataManager.DefaultInstance.OcclusionStatusAvailable += NotifyOcclusionStatusChange;
        }

        /// <summary>
        /// Gets the engine: one instance, made on first use.
        /// </summary>
        public static IAREngine DefaultInstance
        {
            get { return DefaultInstanceInternal; }
        }

        /// <summary>
        /// Gets the engine for AR framework code.
        /// </summary>
        internal static IAREngineInternal DefaultInstanceInternal
        {
            get
            {
                if (instance == null)
                {
                    instance = new AREngine();
                }

                return instance;
            }
        }

        public string DebugLabel { get; set; }

        /// <summary>
        /// Gets or sets the last fix; GeoCoordinate.Unknown before the first.
        /// </summary>
        public GeoCoordinate Location { get; set; }

        public Collection<ARItem> ARItems { get; private set; }

        public ObservableCollection<IARItemFilter> ARItemFilters { get; private set; }

        public ARDistanceUnit DistanceUnit { get; set; }

        public Matrix RotationMatrix { get; set; }

        public float Roll { get; private set; }

        public float Pitch { get; private set; }

        public double CurrentHeading { get; private set; }

        public bool LocationInChina { get; set; }

        public CalibrationState CompassCalibrated { get; private set; }

        public bool BuildingDataAvailable
        {
            get
            {
                return buildingDataAvailable;
            }

            set
            {
                if (buildingDataAvailable != value)
                {
                    buildingDataAvailable = value;
                    if (BuildingDataAvailabilityChanged != null)
                    {
                        BuildingDataAvailabilityChanged();
                    }
                }
            }
        }

        public bool CenterTileAvailable { get; set; }

        public bool NonOccludedPOIsAvailabile
        {
            get
            {
                return nonOccludedPOIsAvailabile;
            }

            set
            {
                if (nonOccludedPOIsAvailabile != value)
                {
                    nonOccludedPOIsAvailabile = value;
                    if (AvailabilityOfNonOccludedPOIsChanged != null)
                    {
                        AvailabilityOfNonOccludedPOIsChanged();
                    }
                }
            }
        }

        public string OcclusionStatus { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the phone lets the application use its location.
        /// </summary>
        public bool DeviceLocationEnabled
        {
            get { return new GeoCoordinateWatcher().Permission == GeoPositionPermission.Granted; }
        }

        public int DistanceNearest { get; private set; }

        public int DistanceFarthest { get; private set; }

        public double CompassHeadingAccuracy { get; private set; }

        public int CompassRefreshRate { get; set; }

        public int MotionRefreshRate { get; set; }

        public Dictionary<string, object> QueryDirectives { get; set; }

        public bool IgnoreMotion { get; set; }

        public bool IsCultureRTL
        {
            get { return CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft; }
        }

        public PageOrientation DeviceOrientation { get; private set; }

        public event CompassCalibration CompassCalibrationChange;

        public event ARItemsUpdate ARItemsUpdated;

        public event AttitudeChangedHandler AttitudeChanged;

        public event HeadingChangedHandler HeadingChanged;

        public event BuildingDataAvailabilityChangeHandler BuildingDataAvailabilityChanged;

        public event AvailabilityOfNonOccludedPOIsChangeHandler AvailabilityOfNonOccludedPOIsChanged;

        public event OcclusionStatusChangeHandler OcclusionStatusChanged;

        public event EngineErrorHandler OnError;

        /// <summary>
        /// Starts the location source (the fixed fake GPS point when the settings enable it), the
        /// motion sensor and the compass.
        /// </summary>
        public void Start()
        {
            // Started once: a second Start would add a second location source and sensors.
            if (compass != null)
            {
                return;
            }

            IARSettings settings = ARSettings.DefaultInstance;
            if (settings.FakeGPSEnable && settings.FixedGPSEnable)
            {
                GeoCoordinate fixedPoint = new GeoCoordinate(settings.FakeGPSFixedLatitude, settings.FakeGPSFixedLongitude) { HorizontalAccuracy = 0 };
                Dispatch(() => OnLocation(fixedPoint));
            }
            else
            {
                watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);
                watcher.PositionChanged += (sender, e) => Dispatch(() => OnLocation(e.Position.Location));
                watcher.Start();
                GeoCoordinate known = watcher.Position.Location;
                if (!known.IsUnknown)
                {
                    Dispatch(() => OnLocation(known));
                }
            }

            motion = new Motion { TimeBetweenUpdates = TimeSpan.FromMilliseconds(MotionRefreshRate) };
            motion.CurrentValueChanged += (sender, e) => Dispatch(() => OnMotion(e.SensorReading.Attitude));
            motion.Start();
            compass = new Compass { TimeBetweenUpdates = TimeSpan.FromMilliseconds(CompassRefreshRate) };
            compass.CurrentValueChanged += (sender, e) => Dispatch(() => OnCompass(e.SensorReading));
            compass.Start();
        }

        /// <summary>
        /// Stops the location source and the sensors.
        /// </summary>
        public void Stop()
        {
            if (compass == null)
            {
                return;
            }

            if (watcher != null)
            {
                watcher.Stop();
            }

            motion.Stop();
            compass.Stop();
            watcher = null;
            motion = null;
            compass = null;
        }

        public void ClearItemList()
        {
            ARItems = new Collection<ARItem>();
        }

        public void ErrorHandler(ARErrors error)
        {
            if (OnError != null)
            {
                OnError(error);
            }
        }

        /// <summary>
        /// Takes the items; with DeleteFurthestPOIs, those farther than POIDiscardDistanceLimit
        /// from the known location are dropped first.
        /// </summary>
        public void SetItemList(Collection<ARItem> itemList, Dictionary<string, object> queryDirectives = null)
        {
            IARSettings settings = ARSettings.DefaultInstance;
            if (itemList != null && settings.DeleteFurthestPOIs && !Location.IsUnknown)
            {
                itemList = new Collection<ARItem>(itemList.Where(i => Location.GetDistanceTo(i.GeoLocation) <= settings.POIDiscardDistanceLimit).ToList());
            }

            ARItems = itemList ?? new Collection<ARItem>();
            QueryDirectives = queryDirectives;
            Refresh();
        }

        /// <summary>
        /// Computes the items' distances and bearings, runs the occlusion pass (unless the
        /// settings turn it off) and the item filters, then raises ARItemsUpdated on the UI thread.
        /// </summary>
        public void Refresh()
        {
            Collection<ARItem> items = ARItems;
            Dictionary<string, object> directives = QueryDirectives;
            ComputeDistancesAndAzimuth();
            foreach (ARItem item in items)
            {
                item.IsOccluded = false;
            }

            bool avoidOcclusion = directives != null && directives.ContainsKey("AvoidOcclusion") && (bool)directives["AvoidOcclusion"];
            if (BuildingDataAvailable && CenterTileAvailable && !avoidOcclusion && ARSettings.DefaultInstance.OcclusionExecuteOcclusionFunctionality)
            {
                occlusionFilter.ApplyFilter(items);
            }

            foreach (IARItemFilter filter in ARItemFilters)
            {
                Collection<string> ids = filter.ApplyFilter(items);
                foreach (ARItem item in items.Where(i => ids.Contains(i.Id)))
                {
                    item.IsOccluded = true;
                }
            }

            NonOccludedPOIsAvailabile = items.Any(i => !i.IsOccluded);
            Dispatch(() =>
            {
                if (ARItemsUpdated != null)
                {
                    ARItemsUpdated(items, directives);
                }
            });
        }

        public void OcclusionFlagChanged()
        {
            Refresh();
        }

        public void NotifyLocationChange(NewLocation callBack, double distance, bool invokeImmediately = true)
        {
            NotifyLocationChange(callBack, distance, ARDistanceUnit.Metric, invokeImmediately);
        }

        /// <summary>
        /// Registers the callback: -1 unregisters it, 0 calls it on every fix, otherwise after
        /// moving that distance (metres, or feet for imperial units) since its last call.
        /// </summary>
        public void NotifyLocationChange(NewLocation callBack, double distance, ARDistanceUnit distanceUnit, bool invokeImmediately = true)
        {
            if (distance == -1)
            {
                locationCallbacks.Remove(callBack);
                return;
            }

            double meters = distanceUnit == ARDistanceUnit.Imperial ? distance * 0.3048 : distance;
            locationCallbacks[callBack] = new LocationCallback { Meters = meters, Last = Location };
            if (invokeImmediately && !Location.IsUnknown)
            {
                callBack(Location);
            }
        }

        public void NotifyOcclusionStatusChange(string status)
        {
            OcclusionStatus = status;
            Dispatch(() =>
            {
                if (OcclusionStatusChanged != null)
                {
                    OcclusionStatusChanged();
                }
            });
        }

        /// <summary>
        /// Sets each item's distance, azimuth and bearing from the current location and heading,
        /// and the nearest and farthest distances.
        /// </summary>
        public void ComputeDistancesAndAzimuth()
        {
            GeoCoordinate location = Location;
            if (location.IsUnknown)
            {
                return;
            }

            foreach (ARItem item in ARItems)
            {
                item.Distance = (int)location.GetDistanceTo(item.GeoLocation);
                item.UpdateAzimuth(location);
                item.Bearing = (float)CurrentHeading;
            }

            DistanceNearest = ARItems.Count == 0 ? 0 : ARItems.Min(i => i.Distance);
            DistanceFarthest = ARItems.Count == 0 ? 0 : ARItems.Max(i => i.Distance);
        }

        private static void Dispatch(Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// A new fix: the items' distances, location callbacks that are due, the building coverage
        /// check on the first fix and after moving RecheckCoverageDistance, and the building data update.
        /// </summary>
        private void OnLocation(GeoCoordinate location)
        {
            Location = location;
            ComputeDistancesAndAzimuth();
            foreach (KeyValuePair<NewLocation, LocationCallback> entry in locationCallbacks.ToList())
            {
                LocationCallback callback = entry.Value;
                if (callback.Meters == 0 || callback.Last.IsUnknown || callback.Last.GetDistanceTo(location) >= callback.Meters)
                {
                    callback.Last = location;
                    entry.Key(location);
                }
            }

            if (lastCoverageCheck.IsUnknown || lastCoverageCheck.GetDistanceTo(location) >= ARSettings.DefaultInstance.RecheckCoverageDistance)
            {
                lastCoverageCheck = location;
                buildingFetcher.CheckBuildingDataAvalability(location);
            }

            BuildingDataManager.DefaultInstance.updateSystem(location);
        }

        /// <summary>
        /// A motion reading: attitude in degrees, then the device orientation (None while lying
        /// flat, else by the roll: landscape left up to 45 degrees either way, portrait up or down
        /// when turned clockwise or anticlockwise beyond it, landscape right beyond 135).
        /// </summary>
        private void OnMotion(AttitudeReading attitude)
        {
            if (IgnoreMotion)
            {
                return;
            }

            RotationMatrix = attitude.RotationMatrix;
            Pitch = MathHelper.ToDegrees(attitude.Pitch);
            Roll = MathHelper.ToDegrees(attitude.Roll);
            if (Math.Abs(Pitch) < FlatPitch)
            {
                DeviceOrientation = PageOrientation.None;
            }
            else if (Math.Abs(Roll) <= 45)
            {
                DeviceOrientation = PageOrientation.LandscapeLeft;
            }
            else if (Math.Abs(Roll) > 135)
            {
                DeviceOrientation = PageOrientation.LandscapeRight;
            }
            else
            {
                DeviceOrientation = Roll > 0 ? PageOrientation.PortraitUp : PageOrientation.PortraitDown;
            }

            if (AttitudeChanged != null)
            {
                AttitudeChanged(Pitch, Roll, MathHelper.ToDegrees(attitude.Yaw));
            }
        }

        /// <summary>
        /// A compass reading: heading, accuracy and calibration state, then each item's bearing.
        /// </summary>
        private void OnCompass(CompassReading reading)
        {
            if (IgnoreMotion)
            {
                return;
            }

            CurrentHeading = reading.TrueHeading;
            CompassHeadingAccuracy = reading.HeadingAccuracy;
            IARSettings settings = ARSettings.DefaultInstance;
            CalibrationState state = reading.HeadingAccuracy <= settings.CompassCalibrationThreshold ? CalibrationState.Calibrated
                : reading.HeadingAccuracy <= settings.CompassPartialCalibrationThreshold ? CalibrationState.PartiallyCalibrated : CalibrationState.Uncalibrated;
            if (state != CompassCalibrated)
            {
                CompassCalibrated = state;
                if (CompassCalibrationChange != null)
                {
                    CompassCalibrationChange(state);
                }
            }

            foreach (ARItem item in ARItems)
            {
                item.Bearing = (float)CurrentHeading;
            }

            if (HeadingChanged != null)
            {
                HeadingChanged(CurrentHeading);
            }
        }
    }
}
