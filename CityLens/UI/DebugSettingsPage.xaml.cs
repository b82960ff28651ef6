/*
 * Loads the shared ARSettings instance into the page's checkboxes and text boxes when the page is
 * shown, and writes them back when the user leaves. Each write updates both the in-memory
 * ARSettings.DefaultInstance and AppSettings storage under a fixed key. Boolean options are always
 * written back, while numeric fields and the route file are stored only when they parse and pass
 * their checks, so bad input leaves the previous value in place. intValue and doubleValue turn
 * text into numbers and return -1 when parsing fails, and the callers treat that marker as no
 * value. The FakeGps checkbox decides whether FixedGps can be used, both on load and on each
 * click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using TelmeVik.Engine;
using System.Globalization;
using Nokia.CityLens.BL;

namespace Nokia.CityLens.UI
{
    public partial class DebugSettingsPage : PhoneApplicationPage
    {
        public DebugSettingsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies each setting into its control; FixedGps is enabled only while FakeGps is checked,
        /// the same rule FakeGps_Click applies, but its checked state is loaded either way.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            var settings = ARSettings.DefaultInstance;
            ExecuteOcclusionFunctionality.IsChecked = settings.OcclusionExecuteOcclusionFunctionality;
            TilesToDownload.Text = settings.OcclusionTilesToDownload.ToString();
            BuildingCountToOcclude.Text = settings.OcclusionBuildingCountToOcclude.ToString();
            POIDistanceFiltering.IsChecked = settings.OcclusionEnablePoiDistanceFiltering;
            DistanceFilter.Text = settings.OcclusionDistanceFilter.ToString();
            FakeGps.IsChecked = settings.FakeGPSEnable;
            if (FakeGps.IsChecked == true)
            {
                FixedGps.IsEnabled = true;
            }
            else
            {
                FixedGps.IsEnabled = false;
            }
            FixedGps.IsChecked = settings.FixedGPSEnable;
            FakeGpsFixedLat.Text = settings.FakeGPSFixedLatitude.ToString();
            FakeGpsFixedLong.Text = settings.FakeGPSFixedLongitude.ToString();
            FakeGpsRoute.Text = settings.FakeGPSRouteFile;
            SeperateFurthestPOIs.IsChecked = settings.SeperateFurthestPOIs;
            DeleteFurthestPOIs.IsChecked = settings.DeleteFurthestPOIs;
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Runs on every navigation away, so edits take effect without a save button; each value is
        /// set on the shared settings object first and then persisted as a string.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            var settings = ARSettings.DefaultInstance;
            settings.OcclusionExecuteOcclusionFunctionality = ExecuteOcclusionFunctionality.IsChecked == true;
            AppSettings.SaveSetting("Occlusion_execute_occlusion_functionality", settings.OcclusionExecuteOcclusionFunctionality.ToString());
            // Integer fields are stored only when the text parses to a non-negative number that
            // differs from the current value; for example "abc" becomes -1 and is skipped, while
            // "12" replacing 10 is saved as "12" in invariant format.
            var parsedValue = intValue(TilesToDownload.Text);
            if (parsedValue >= 0 && parsedValue != settings.OcclusionTilesToDownload)
            {
                settings.OcclusionTilesToDownload = parsedValue;
                AppSettings.SaveSetting("Occlusion_tiles_to_download", parsedValue.ToString(NumberFormatInfo.InvariantInfo));
            }

            parsedValue = intValue(BuildingCountToOcclude.Text);
            if (parsedValue  >= 0 && parsedValue != settings.OcclusionBuildingCountToOcclude)
            {
                settings.OcclusionBuildingCountToOcclude = parsedValue;
                AppSettings.SaveSetting("Occlusion_building_count_to_occlude", parsedValue.ToString(NumberFormatInfo.InvariantInfo));
            }

            parsedValue = intValue(DistanceFilter.Text);
            if (parsedValue >= 0 && parsedValue != settings.OcclusionDistanceFilter)
            {
                settings.OcclusionDistanceFilter = parsedValue;
                AppSettings.SaveSetting("Occlusion_distance_filter", parsedValue.ToString(NumberFormatInfo.InvariantInfo));
            }

            settings.OcclusionEnablePoiDistanceFiltering = POIDistanceFiltering.IsChecked == true;
            AppSettings.SaveSetting("Occlusion_enable_poi_distance_filtering", settings.OcclusionEnablePoiDistanceFiltering.ToString());

            settings.FakeGPSEnable = FakeGps.IsChecked == true;
            AppSettings.SaveSetting("FakeGPS_enable", settings.FakeGPSEnable.ToString());
            settings.FixedGPSEnable = FixedGps.IsChecked == true;
            AppSettings.SaveSetting("FakeGPS_FixedGPSEnable", settings.FixedGPSEnable.ToString());

            // Latitude and longitude are saved together or not at all: if either text fails to
            // parse and returns -1, neither changes, so a typed -1 is handled the same as a
            // failure.
            var latDoubleValue = doubleValue(FakeGpsFixedLat.Text);
            var longDoubleValue = doubleValue(FakeGpsFixedLong.Text);
            if ((latDoubleValue != -1) && (longDoubleValue != -1))
            {
                settings.FakeGPSFixedLatitude = latDoubleValue;
                AppSettings.SaveSetting("FakeGPS_FixedLatitude", latDoubleValue.ToString(NumberFormatInfo.InvariantInfo));
                settings.FakeGPSFixedLongitude = longDoubleValue;
                AppSettings.SaveSetting("FakeGPS_FixedLongitude", longDoubleValue.ToString(NumberFormatInfo.InvariantInfo));
            }
            
            // The route is kept only if it names a resource packaged with the app, which
            // GetResourceStream reports as null otherwise; text that is no relative URI is dropped.
            Uri routeUri;
            if (Uri.TryCreate(FakeGpsRoute.Text, UriKind.Relative, out routeUri) && Application.GetResourceStream(routeUri) != null)
            {
                settings.FakeGPSRouteFile = FakeGpsRoute.Text;
                AppSettings.SaveSetting("FakeGPS_RouteFile", settings.FakeGPSRouteFile);
            }

            settings.SeperateFurthestPOIs = SeperateFurthestPOIs.IsChecked == true;
            AppSettings.SaveSetting("seperatefurthestpois_enabled", settings.SeperateFurthestPOIs.ToString());
            settings.DeleteFurthestPOIs = DeleteFurthestPOIs.IsChecked == true;
            AppSettings.SaveSetting("deletefurthestpois_enabled", settings.DeleteFurthestPOIs.ToString());
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Parses with the current culture, the same culture ToString used when the text was
        /// loaded; null, whitespace or unparsable text yields -1.
        /// </summary>
        private double doubleValue(string s)
        {
            double r;
            if (!String.IsNullOrWhiteSpace(s) && double.TryParse(s, out r))
                return r;

            return -1;
        }

        /// <summary>
        /// Returns -1 for null, blank or non-integer text, including values beyond the int range,
        /// so callers can reject it with a non-negative check.
        /// </summary>
        private int intValue(string s)
        {
            int r;
            if (!String.IsNullOrWhiteSpace(s) && int.TryParse(s, out r))
                return r;

            return -1;
        }

        //Clears the POI cache
        private void btnClearCache_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Stores the ClearPOICache flag as true rather than clearing anything here; nothing on
            // this page resets it.
            AppSettings.SaveSetting("ClearPOICache", true);
        }

        /// <summary>
        /// Keeps FixedGps usable only while FakeGps is checked; unchecking only disables it and
        /// leaves its IsChecked value, which OnNavigatedFrom still saves.
        /// </summary>
        private void FakeGps_Click(object sender, RoutedEventArgs e)
        {
            if (FakeGps.IsChecked == true)
            {
                FixedGps.IsEnabled = true;
            }
            else
            {
                FixedGps.IsEnabled = false;
            }
        }

       
    }
}
