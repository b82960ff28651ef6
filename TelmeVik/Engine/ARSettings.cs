using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Xml;
using System.Linq;
using System.Text;
using System.Globalization;
using System.IO.IsolatedStorage;

namespace TelmeVik.Engine
{
    /// <summary>
    /// This is a singleton class which reports settings read from the Settings file located at
    /// Data/SDKSettings.xml
    /// </summary>
    public class ARSettings : IARSettingsInternal, IARSettings
    {
        #region Public Static Members

        /// <summary>
        /// Shared by DefaultInstance and DefaultInstanceInternal, so an instance assigned through
        /// the internal setter is also what public callers get.
        /// </summary>
        private static IARSettingsInternal instance;
        /// <summary>
        /// Relative path of an optional second settings file. It is only read when the instance is
        /// first built, so change it before the first DefaultInstance access.
        /// </summary>
        static internal string CustomSettingsFile 
        { 
            get 
            {
                return customSettingsFile;
            } 
            
            set 
            {                
                       customSettingsFile = value;                
            } 
        }

        /// <summary>
        /// Raw string lookup by "element_attribute" key. The indexer throws KeyNotFoundException
        /// when neither settings file defined the key.
        /// </summary>
        static internal string GetSetting(string option)
        {
            return settingsMap[option];
        }
        #endregion
        #region Construction

        /// <summary>
        /// Initializes a new instance of the ARSettings class.
        /// </summary>
        ARSettings()
        {
            // The bundled defaults are read first. Any key repeated in the custom file then
            // overwrites its value in the shared map, so the custom file only needs the options it
            // changes.
            readSettings("/TelmeVik;component/Data/SDKSettings.xml");
            // The custom file is optional. When the resource lookup returns null, only the
            // defaults apply.
            if (fileExistsInXap(CustomSettingsFile))
            {
                readSettings(CustomSettingsFile);
            }
        }
       
        /// <summary>
        /// Gets the singleton instance of ARSettings class.
        /// </summary>
        public static IARSettings DefaultInstance
        {
            get
            {                                
                if (instance == null)
                {                    
                    instance = new ARSettings();
                }

                return instance;
            }
        }

        /// <summary>
        /// Internal settings object to be used by AR framework code only
        /// </summary>
        internal static IARSettingsInternal DefaultInstanceInternal
        {
            get
            {                                
                if (instance == null)
                {                    
                    instance = new ARSettings();
                }

                return instance;
            }

            // Replaces the shared instance, so later DefaultInstance reads return this object
            // instead of an ARSettings.
            set
            {
                instance = value;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether the Fake GPS Service is enabled for emulating the device motion.
        /// </summary>
        public bool FakeGPSEnable
        {
            get
            {
                string FakeGPS_enable;
                settingsMap.TryGetValue("FakeGPS_enable", out FakeGPS_enable);
                // A missing key or any value other than "true" in any letter case reads as false.
                // The setter writes bool.ToString() ("True"/"False"), which this comparison
                // accepts, so values round-trip.
                if (FakeGPS_enable != null && FakeGPS_enable.Equals("true", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                settingsMap["FakeGPS_enable"] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Fixed GPS option for Fake GPS Service is enabled.
        /// This option is used to simulate a fixed geo position
        /// </summary>
        public bool FixedGPSEnable
        {
            get
            {
                string FakeGPS_FixedGPSEnable;
                settingsMap.TryGetValue("FakeGPS_FixedGPSEnable", out FakeGPS_FixedGPSEnable);
                // Same rule as FakeGPSEnable: only a case-insensitive "true" enables it.
                if (FakeGPS_FixedGPSEnable != null && FakeGPS_FixedGPSEnable.Equals("true", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                settingsMap["FakeGPS_FixedGPSEnable"] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the Fixed latitude option for Fake GPS Service that is used to simulate a fixed geo position.
        /// </summary>
        public double FakeGPSFixedLatitude
        {
            get
            {
                string FakeGPS_FixedLatitude;
                settingsMap.TryGetValue("FakeGPS_FixedLatitude", out FakeGPS_FixedLatitude);
                // There is no default here. The key must be present and hold an invariant-culture
                // number, or double.Parse throws. For example, "52.5" parses, while "52,5" does
                // not.
                return double.Parse(FakeGPS_FixedLatitude, CultureInfo.InvariantCulture);
            }
            set
            {
                settingsMap["FakeGPS_FixedLatitude"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the Fixed longitude option for Fake GPS Service that is used to simulate a fixed geo position.
        /// </summary>
        public double FakeGPSFixedLongitude
        {
            get
            {
                string FakeGPS_FixedLongitude;
                settingsMap.TryGetValue("FakeGPS_FixedLongitude", out FakeGPS_FixedLongitude);
                // Same precondition as the latitude: the key is required and must use '.' as the
                // decimal separator.
                return double.Parse(FakeGPS_FixedLongitude, CultureInfo.InvariantCulture);
            }
            set
            {
                settingsMap["FakeGPS_FixedLongitude"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the Route filename for Fake GPS Service that is used to emulate motion.
        /// </summary>
        public string FakeGPSRouteFile
        {
            get
            {
                string FakeGPS_RouteFilename;
                settingsMap.TryGetValue("FakeGPS_RouteFile", out FakeGPS_RouteFilename);
                // Null when the settings files define no route file.
                return FakeGPS_RouteFilename;
            }
            set
            {
                settingsMap["FakeGPS_RouteFile"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the URL of the Reserve Geocode service. This service is used to get the address corresponding to a geo
        /// coordinates.
        /// </summary>
        public string ReverseGeoServiceUrl
        {
            get
            {
                string ReverseGeo_ServiceUrl;
                settingsMap.TryGetValue("ReverseGeo_ServiceUrl", out ReverseGeo_ServiceUrl);
                return ReverseGeo_ServiceUrl;
            }
            set
            {
                settingsMap["ReverseGeo_ServiceUrl"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the calibration threshold used in Compass Sensor component.
        /// </summary>
        public int CompassCalibrationThreshold
        {
            get
            {
                string temp;
                // Used when the key is missing or is not a valid Int32. Parse and overflow errors
                // are only logged, so a bad value silently falls back to 20.
                int ret = 20;
                settingsMap.TryGetValue("Compass_CalibrationThreshold", out temp);
                if (temp != null)
                {
                    try
                    {
                        ret = Convert.ToInt32(temp, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("Compass_CalibrationThreshold format error." + e.Message);
                    }
                    catch (OverflowException e)
                    {
                        Debug.WriteLine("Compass_CalibrationThreshold Overflow error." + e.Message);
                    }
                }
                return ret;
            }
            set
            {
                settingsMap["Compass_CalibrationThreshold"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the refresh rate in milliseconds used for notifying compass sensor component is the sensor value change.
        /// </summary>
        public int CompassRefreshRate
        {
            get
            {
                string temp;
                // Fallback of 25 ms when the key is missing or unparsable. Errors are logged, not
                // thrown.
                int ret = 25;
                settingsMap.TryGetValue("RefreshRate_CompassSensor", out temp);
                if (temp != null)
                {
                    try
                    {
                        ret = Convert.ToInt32(temp, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("RefreshRate_CompassSensor parameter format error." + e.Message);
                    }
                    catch (OverflowException e)
                    {
                        Debug.WriteLine("RefreshRate_CompassSensor parameter Overflow error." + e.Message);
                    }
                }
                return ret;
            }
            set
            {
                settingsMap["RefreshRate_CompassSensor"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating the refresh rate used by the motion sensor component 
        /// </summary>
        public int MotionRefreshRate
        {
            get
            {
                string temp;
                // Same fallback rule as CompassRefreshRate: 25 when missing or invalid.
                int ret = 25;
                settingsMap.TryGetValue("RefreshRate_MotionSensor", out temp);
                if (temp != null)
                {
                    try
                    {
                        ret = Convert.ToInt32(temp, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("RefreshRate_MotionSensor format error." + e.Message);
                    }
                    catch (OverflowException e)
                    {
                        Debug.WriteLine("RefreshRate_MotionSensor Overflow error." + e.Message);
                    }
                }
                return ret;
            }
            set
            {
                settingsMap["RefreshRate_MotionSensor"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether POI's that are being viewed from very different distances will be separated on the AR view,
        /// so that the close (and smaller) one won't be hidden behind the further (and bigger) one.
        /// </summary>
        public bool SeperateFurthestPOIs
        {
            get
            {
                string value;
                // Defaults to true when the key is absent or does not parse as a boolean.
                bool ret = true;
                settingsMap.TryGetValue("seperatefurthestpois_enabled", out value);

                if (value != null)
                {
                    try
                    {
                        // Convert.ToBoolean accepts only "True"/"False" in any case, with
                        // surrounding whitespace allowed. "1" or "yes" falls back to the default.
                        ret = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("seperatefurthestpois_enabled format error." + e.Message);
                    }
                }

                return ret;
            }
            set
            {
                settingsMap["seperatefurthestpois_enabled"] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the components will be deleting POI's which are beyond a certain distance limit from them.
        /// </summary>
        public bool DeleteFurthestPOIs
        {
            get
            {
                string value;
                // Defaults to false when the key is absent or invalid.
                bool ret = false;
                settingsMap.TryGetValue("deletefurthestpois_enabled", out value);
                
                if(value!=null)
                {
                    try
                    {
                        ret = Convert.ToBoolean(value,CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("deletefurthestpois_enabled format error." + e.Message);
                    }
                }

                return ret;
            }
            set
            {
                settingsMap["deletefurthestpois_enabled"] = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the compass calibration threshold value for partial calibration. The partial calibration needs to be
        /// done again if this threshold is exceeded.
        /// </summary>
        public int CompassPartialCalibrationThreshold
        {
            get
            {
                string temp;
                // Fallback of 30 when the key is missing or invalid, so it stays above the
                // full-calibration default of 20.
                int ret = 30;
                settingsMap.TryGetValue("Compass_PartialCalibrationThreshold", out temp);
                if (temp != null)
                {
                    try
                    {
                        ret = Convert.ToInt32(temp, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("Compass_PartialCalibrationThreshold format error." + e.Message);
                    }
                    catch (OverflowException e)
                    {
                        Debug.WriteLine("Compass_PartialCalibrationThreshold Overflow error." + e.Message);
                    }
                }
                return ret;
            }
            set
            {
                settingsMap["Compass_PartialCalibrationThreshold"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the animation duration.
        /// </summary>
        public int AnimationDuration
        {
            get
            {
                // A missing key gives 0. A present but malformed value throws from int.Parse,
                // because nothing here catches it.
                int ret = 0;
                string temp;
                settingsMap.TryGetValue("Animation_duration", out temp);
                if (temp != null)
                {
                    ret = int.Parse(temp, CultureInfo.InvariantCulture);
                }

                return ret;
            }
            set
            {
                settingsMap["Animation_duration"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the minimum number of POI's to fetch.
        /// </summary>
        public int MinimumPOIFetchCount
        {
            get
            {
                // A missing key gives 10. A malformed value throws.
                int ret = 10;
                string temp;
                settingsMap.TryGetValue("POIFetchCount_minimum", out temp);
                if (temp != null)
                {
                    ret = int.Parse(temp, CultureInfo.InvariantCulture);
                }

                return ret;
            }
            set
            {
                settingsMap["POIFetchCount_minimum"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the distance limit at which POI's will be checked for discarding if the POIDiscardDistanceEnabled property is true.
        /// </summary>
        public int POIDiscardDistanceLimit
        {
            get
            {
                string temp;
                settingsMap.TryGetValue("POIDiscardDistance_limit", out temp);
                // There is no default: the key must exist and be an integer, or int.Parse throws.
                return int.Parse(temp, CultureInfo.InvariantCulture);
            }
            set
            {
                settingsMap["POIDiscardDistance_limit"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets the places base URL.
        /// </summary>
        public string PlacesBaseUrl
        {
            get
            {
                // Missing keys stay null and are appended as empty text, so every query parameter
                // always appears. For example, a missing "vi" gives "...&vi=&dv=...".
                string baseUrl, of, vi, dv, re, ds, to;
                
                settingsMap.TryGetValue("PlacesHttpPipeline_baseUrl", out baseUrl);
                settingsMap.TryGetValue("PlacesHttpPipeline_of", out of);
                settingsMap.TryGetValue("PlacesHttpPipeline_vi", out vi);
                settingsMap.TryGetValue("PlacesHttpPipeline_dv", out dv);
                settingsMap.TryGetValue("PlacesHttpPipeline_re", out re);
                settingsMap.TryGetValue("PlacesHttpPipeline_ds", out ds);
                settingsMap.TryGetValue("PlacesHttpPipeline_to", out to);

                StringBuilder sb = new StringBuilder();
                // The stored base URL is expected to already contain a query string, because each
                // parameter is appended with '&' rather than '?'.
                sb.Append(baseUrl);
                sb.Append("&of=").Append(of);
                sb.Append("&vi=").Append(vi);
                sb.Append("&dv=").Append(dv);
                sb.Append("&re=").Append(re);
                sb.Append("&ds=").Append(ds);
                sb.Append("&to=").Append(to);

                return sb.ToString();
            }

        }

        /// <summary>
        /// Gets or sets the transition pitch angle start.
        /// </summary>
        public double TransitionPitchAngleStart
        {
            get
            {
                string TransitionPitchAngle_start;
                settingsMap.TryGetValue("TransitionPitchAngle_start", out TransitionPitchAngle_start);
                // Required key; double.Parse throws when it is absent or not in invariant format.
                return double.Parse(TransitionPitchAngle_start, CultureInfo.InvariantCulture);
            }
            set
            {
                settingsMap["TransitionPitchAngle_start"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets the transition pitch angle end.
        /// </summary>
        public double TransitionPitchAngleEnd
        {
            get
            {
                string TransitionPitchAngle_end;
                settingsMap.TryGetValue("TransitionPitchAngle_end", out TransitionPitchAngle_end);
                // Required key with the same parsing rule as TransitionPitchAngleStart.
                return double.Parse(TransitionPitchAngle_end, CultureInfo.InvariantCulture);
            }
            set
            {
                settingsMap["TransitionPitchAngle_end"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        
        /// <summary>
        /// Gets or sets the occlusion feature.
        /// </summary>
        public bool OcclusionFeatureEnabled
        {
            get
            {
                string OcclusionEnabled;
                bool ret = false;
                settingsMap.TryGetValue("Occlusion_enabled", out OcclusionEnabled);
                if (OcclusionEnabled != null)
                {
                    try
                    {
                        // No culture is passed, unlike the other boolean getters. Any conversion
                        // failure is caught and logged, leaving false.
                        ret = Convert.ToBoolean(OcclusionEnabled);
                    }
					catch (Exception exp)
					{
						Debug.WriteLine("ARSettings.OcclusionFeatureEnabled. Exception:" + exp.Message);
					}
                }

                return ret;
            }
            set
            {
                settingsMap["Occlusion_enabled"] = value.ToString();
            }
        }

        public string JVBaseUrlPackageNew
        {
            get
            {
                string url;
                settingsMap.TryGetValue("Occlusion_jv_base_url_package_new", out url);
                // Null when the key is not defined.
                return url;
            }
            set
            {
                settingsMap["Occlusion_jv_base_url_package_new"] = value;
            }
        }

        public string JVBaseUrlIndex
        {
            get
            {
                string url;
                settingsMap.TryGetValue("Occlusion_jv_base_url_index", out url);
                return url;
            }
            set
            {
                settingsMap["Occlusion_jv_base_url_index"] = value;
            }
        }
        public int TileDownloadTimer
        {
            get
            {
                // This getter and the other occlusion integer getters below share one rule: a
                // missing key gives 0 and a malformed value throws from int.Parse.
                int ret = 0;
                string temp;
                settingsMap.TryGetValue("Occlusion_tile_download_timer", out temp);
                if (temp != null)
                {
                    ret = int.Parse(temp, CultureInfo.InvariantCulture);
                }

                return ret;
            }
        }

        public int RecheckCoverageDistance
        {
            get
            {
                int ret = 0;
                string temp;
                settingsMap.TryGetValue("Occlusion_recheck_coverage_distance", out temp);
                if (temp != null)
                {
                    ret = int.Parse(temp, CultureInfo.InvariantCulture);
                }

                return ret;
            }
        }

        public int OcclusionTilesToDownload
        {
            get 
            {
                int ret = 0;
                string temp;
                settingsMap.TryGetValue("Occlusion_tiles_to_download", out temp);
                if (temp != null)
                {
                    ret = int.Parse(temp, CultureInfo.InvariantCulture);
                }

                return ret;
            }
 
            set 
            {
                settingsMap["Occlusion_tiles_to_download"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public int OcclusionBuildingCountToOcclude
        {
            get
            {
                int ret = 0;
                string temp;
                settingsMap.TryGetValue("Occlusion_building_count_to_occlude", out temp);
                if (temp != null)
                {
                    ret = int.Parse(temp, CultureInfo.InvariantCulture);
                }

                return ret;
            }

            set
            {
                settingsMap["Occlusion_building_count_to_occlude"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether POIs that are beyond a certain distance (parameter value)
        /// should not be checked for the occlusion.
        /// </summary>
        public bool OcclusionEnablePoiDistanceFiltering
        {
            get
            {
                string value;
                // Defaults to true when absent or not a valid boolean.
                bool ret = true;
                settingsMap.TryGetValue("Occlusion_enable_poi_distance_filtering",out value);

                if (value != null)
                {
                    try
                    {
                        ret = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("Occlusion_enable_poi_distance_filtering format error." + e.Message);
                    }
                }

                return ret;
            }
            set
            {
                settingsMap["Occlusion_enable_poi_distance_filtering"] = value.ToString();
            }

        }

        /// <summary>
        /// Gets or sets a value indicates the significant distance between POIs.
        /// </summary>
        public int OcclusionDistanceFilter
        {
            get
            {
                int ret = 0;
                string temp;
                settingsMap.TryGetValue("Occlusion_distance_filter", out temp);
                if (temp != null)
                {
                    ret = int.Parse(temp, CultureInfo.InvariantCulture);
                }

                return ret;
            }
            set
            {
                settingsMap["Occlusion_distance_filter"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the occlusion status of POIs is cached.
        /// </summary>
        public bool OcclusionStatusCachingEnabled
        {
            get
            {
                bool ret = false;
                string isOcclusionStatusCachingEnabled;
                settingsMap.TryGetValue("Occlusion_enable_status_caching", out isOcclusionStatusCachingEnabled);
                if (isOcclusionStatusCachingEnabled != null)
                {
                    // A present but non-boolean value throws here. Only a missing key gives false.
                    ret = Convert.ToBoolean(isOcclusionStatusCachingEnabled);
                }

                return ret;
            }
            set
            {
                settingsMap["Occlusion_enable_status_caching"] = value.ToString(CultureInfo.InvariantCulture);
            }

        }

        /// <summary>
        /// Gets or sets a value indicating whether POIs that are not occluded from the user´s 
        /// location should be displayed normally or partly shown with a semi-transparent mask.
        /// </summary>
        public bool OcclusionExecuteOcclusionFunctionality
        {
            get
            {
                string value;
                // Defaults to true when absent or invalid.
                bool ret = true;
                settingsMap.TryGetValue("Occlusion_execute_occlusion_functionality", out value);

                if (value != null)
                {
                    try
                    {
                        ret = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException e)
                    {
                        Debug.WriteLine("Occlusion_execute_occlusion_functionality format error." + e.Message);
                    }
                }

                return ret;
            }
            set
            {
                settingsMap["Occlusion_execute_occlusion_functionality"] = value.ToString();
            }
        }

        /// <summary>
        /// Gets a value indicating whether to isolate the furthest POIs from the closest ones, using Z positioning.
        /// </summary>
        public bool IsolateFurthestPOIs
        {
            get
            {
                string isolateFurthestPOIs;
                settingsMap.TryGetValue("IsolateFurthestPOIs_enabled", out isolateFurthestPOIs);
                // There is no default: Boolean.Parse throws on a missing key and on any text other
                // than "True"/"False".
                return Boolean.Parse(isolateFurthestPOIs);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// To check if the file exists in the xap
        /// </summary>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        private static bool fileExistsInXap(string relativePath)
        {
            // GetResourceStream returns null when the relative URI matches no resource packaged
            // with the application.
            return null != Application.GetResourceStream(
                                    new Uri(relativePath, UriKind.Relative));
        }

        /// <summary>
        /// Read the settings xml (settingsUri) and constructs a key-value pair of properties
        /// in the map "settingsMap".
        /// For instance the following tag in the xml file produces the key-value pair
        /// with the key "FakeGPS_enable" &lt;RouteSimulation&gt;&lt;FakeGPS enable="true" /&gt;&lt;/RouteSimulation&gt;
        /// where "_"(underscore) is used as seperator
        /// </summary>
        /// <param name="settingsUri">Uri for the xml settings file</param>
        /// 
        private static void readSettings(string settingsUri)
        {
            // Relative URI of a file packaged with the application, read as the phone did.
            Uri fileUri = new Uri(settingsUri, UriKind.Relative);            
            
            try
            {
                // An XmlException stops the scan, but keys stored before the bad node are kept.
                // The rest of that file is ignored without notice.
                // The reader and the file stream are closed on success and on error alike.
                using (System.IO.Stream stream = Application.GetResourceStream(fileUri).Stream)
                using (XmlReader xmlReader = XmlReader.Create(stream))
                {
                    StringBuilder key = new StringBuilder();
                    string nodeName = string.Empty;
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            // Only the element's own name forms the key, never its parents. Two
                            // elements with the same name under different parents therefore share
                            // keys, and the one read last wins.
                            nodeName = xmlReader.Name;
                            while (xmlReader.MoveToNextAttribute())
                            {
                                // For example, <FakeGPS enable="true"/> produces the key
                                // "FakeGPS_enable" with the value "true".
                                key.Append(nodeName).Append("_").Append(xmlReader.Name);//create key in the format nodename_attribkey
                                // The indexer assignment overwrites earlier values, which is what lets
                                // the custom file override the defaults.
                                settingsMap[key.ToString()] = xmlReader.Value;
                                key.Clear();
                            }
                        }

                    }
                }
            }
            catch (System.Xml.XmlException)
            {}
        }

        #endregion

        #region Private instance members

        /// <summary>
        /// This default names the same relative path as the bundled defaults file.
        /// </summary>
        private static string customSettingsFile = "Data/SDKSettings.xml";
        /// <summary>
        /// Static, so every ARSettings instance reads and writes the same map. Setters change
        /// values in memory only and never write back to the files.
        /// </summary>
        static Dictionary<string, string> settingsMap = new Dictionary<string, string>();

        #endregion
    }

}
