global using AppSettings = CityLensLiveTilesAgent.AppSettings;

namespace Nokia.CityLens
{
    using System;
    using System.Collections.Generic;
    using global::CityLens.I18N;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Navigation;
    using System.Xml.Linq;
    using HERE.Analytics;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Scheduler;
    using Microsoft.Phone.Shell;
    using Nokia.CityLens.BL;
    using TelmeVik.Engine;
    using TelmeVik.Model;

    /// <summary>
    /// The application: its root frame, the state shared by the pages, and what starts and stops
    /// with it (settings, session state, analytics, trace log, places fetcher, favourites).
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Engine settings (ARSettings' own keys) that, when kept in the application's settings,
        /// override the engine's settings file at start.
        /// </summary>
        private static readonly Dictionary<string, Action<IARSettings, string>> engineOverrides = new Dictionary<string, Action<IARSettings, string>>
        {
            { "Occlusion_execute_occlusion_functionality", (s, v) => s.OcclusionExecuteOcclusionFunctionality = bool.Parse(v) },
            { "Occlusion_tiles_to_download", (s, v) => s.OcclusionTilesToDownload = int.Parse(v, CultureInfo.InvariantCulture) },
            { "Occlusion_building_count_to_occlude", (s, v) => s.OcclusionBuildingCountToOcclude = int.Parse(v, CultureInfo.InvariantCulture) },
            { "Occlusion_distance_filter", (s, v) => s.OcclusionDistanceFilter = int.Parse(v, CultureInfo.InvariantCulture) },
            { "Occlusion_enable_poi_distance_filtering", (s, v) => s.OcclusionEnablePoiDistanceFiltering = bool.Parse(v) },
            { "Occlusion_jv_base_url_index", (s, v) => s.JVBaseUrlIndex = v },
            { "Occlusion_jv_base_url_package_new", (s, v) => s.JVBaseUrlPackageNew = v },
            { "FakeGPS_enable", (s, v) => s.FakeGPSEnable = bool.Parse(v) },
            { "FakeGPS_FixedGPSEnable", (s, v) => s.FixedGPSEnable = bool.Parse(v) },
            { "FakeGPS_FixedLatitude", (s, v) => s.FakeGPSFixedLatitude = double.Parse(v, CultureInfo.InvariantCulture) },
            { "FakeGPS_FixedLongitude", (s, v) => s.FakeGPSFixedLongitude = double.Parse(v, CultureInfo.InvariantCulture) },
            { "FakeGPS_RouteFile", (s, v) => s.FakeGPSRouteFile = v },
            { "seperatefurthestpois_enabled", (s, v) => s.SeperateFurthestPOIs = bool.Parse(v) },
            { "deletefurthestpois_enabled", (s, v) => s.DeleteFurthestPOIs = bool.Parse(v) },
            { "ReverseGeo_ServiceUrl", (s, v) => s.ReverseGeoServiceUrl = v }
        };

        private static Dictionary<string, int> favPlaceIds = new Dictionary<string, int>();

        private string cityName;

        /// <summary>
        /// Creates the application and its root frame.
        /// </summary>
        public App()
        {
            Utility.AppStartTime = DateTime.Now;
            this.InitializeComponent();

            PhoneApplicationFrame frame = new PhoneApplicationFrame { UriMapper = new AssociationUriMapper() };
            frame.Navigated += (sender, e) => this.currentScreen = e.Content.GetType().Name;
            this.RootVisual = frame;
            this.UnhandledException += (sender, e) => HacLogger.DefaultInstance.LogException(e.ExceptionObject);
        }

        /// <summary>
        /// Raised when CityName is set.
        /// </summary>
        public event Action CityLocationObtained;

        /// <summary>The category whose places are shown or asked for.</summary>
        public static Categories SelectedCategory { get; set; }
        /// <summary>The category whose places were loaded last.</summary>
        public static Categories LastSelectedCategory { get; set; }
        /// <summary>The text of the search (never null).</summary>
        public static string SearchText { get; set; } = string.Empty;
        /// <summary>The token of the place file another application handed over.</summary>
        public static string FileToken { get; set; }
        /// <summary>The places fetcher.</summary>
        public static POIFetcher POIFetcher { get; private set; }
        /// <summary>The favourites, when enabled.</summary>
        public static Favorites Favorite { get; private set; }
        /// <summary>The distance (m) after which places are fetched again.</summary>
        public static double POIFetchDistance { get; set; }
        /// <summary>Whether a failed download is retried once (set on reactivation).</summary>
        public static bool ResumeDownload { get; set; }
        /// <summary>The category being cached, for the debug label.</summary>
        public static string CachingCategoryDebugMessage { get; set; } = string.Empty;
        /// <summary>The categories cached, for the debug label.</summary>
        public static string CachedCategoriesDebugMessage { get; set; } = string.Empty;
        /// <summary>The map component's version, for the debug label.</summary>
        public static string XMapVersion { get; } = "N/A";
        /// <summary>Whether an account is signed in.</summary>
        public static bool IsSignedIn { get; set; }
        /// <summary>True until the hub has handled the launch.</summary>
        public static bool AppLaunch { get; set; } = true;
        /// <summary>The number of launches so far, this one included.</summary>
        public static int CurrentLaunchCount { get; private set; }
        /// <summary>Whether the feedback item is off for this run.</summary>
        public static bool DisableFeedback { get; set; }
        /// <summary>The place shown on the place card.</summary>
        public static POIItem SelectedARItem { get; set; }
        /// <summary>The saved search last held.</summary>
        public static string RecentSavedSearchText { get; set; }
        /// <summary>Whether the place details were opened.</summary>
        public static bool PDCLaunched { get; set; }

        /// <summary>
        /// Gets or sets the ids of the favourite places and their local favourite ids (never null).
        /// </summary>
        public static Dictionary<string, int> FavPlaceIds
        {
            get { return favPlaceIds; }
            set { favPlaceIds = value ?? new Dictionary<string, int>(); }
        }

        /// <summary>
        /// Gets whether the UI language is written right to left.
        /// </summary>
        public static bool IsCultureRTL
        {
            get { return CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft; }
        }

        /// <summary>
        /// Gets whether the application offers its improvement programme (settings file).
        /// </summary>
        public static bool CCSupported
        {
            get { return AppSettings.GetSetting<bool>("CC_supported"); }
        }

        /// <summary>
        /// The class name of the page shown, for analytics.
        /// </summary>
        public string currentScreen;

        /// <summary>
        /// Gets or sets the city of the user's position; setting it raises CityLocationObtained.
        /// </summary>
        public string CityName
        {
            get
            {
                return this.cityName;
            }

            set
            {
                this.cityName = value;
                if (this.CityLocationObtained != null)
                {
                    this.CityLocationObtained();
                }
            }
        }

        /// <summary>
        /// Whether this is the application's China variant (settings file).
        /// </summary>
        public static bool IsChinaVariant()
        {
            return AppSettings.GetSetting<bool>("China_variant");
        }

        /// <summary>
        /// Whether a page listens to CityLocationObtained.
        /// </summary>
        public bool IsLocationObtainedEventSubscribed()
        {
            return this.CityLocationObtained != null;
        }

        /// <summary>
        /// Finds the city of the user's position once it is known, and again after each kilometre;
        /// starts the engine's location source once the user has allowed location.
        /// </summary>
        public void DelayLoad()
        {
            if (AppSettings.GetSetting<bool>("TOS_location_enabled"))
            {
                AREngine.DefaultInstance.Start();
            }

            ReverseGeoCoder.DefaultInstance.ReverseGeoEvent += (sender, e) => this.CityName = e.ReverseGeoAddress.City;
            AREngine.DefaultInstance.NotifyLocationChange(location => ReverseGeoCoder.DefaultInstance.ReverseGeoCode(location), 1000, true);
        }

        /// <summary>
        /// Stores each setting of Data/AppSettings.xml that has no value yet, then applies the
        /// engine settings kept under ARSettings' keys.
        /// </summary>
        private static void SeedSettings()
        {
            Uri file = new Uri("/CityLens;component/Data/AppSettings.xml", UriKind.Relative);
            foreach (XAttribute attribute in XDocument.Load(GetResourceStream(file).Stream).Root.Elements().Attributes())
            {
                string key = attribute.Parent.Name.LocalName + "_" + attribute.Name.LocalName;
                bool boolValue;
                if (AppSettings.GetSetting<object>(key) == null)
                {
                    AppSettings.SaveSetting<object>(key, bool.TryParse(attribute.Value, out boolValue) ? (object)boolValue : attribute.Value);
                }
            }

            foreach (KeyValuePair<string, Action<IARSettings, string>> entry in engineOverrides.Where(e => AppSettings.GetSetting<object>(e.Key) != null))
            {
                entry.Value(ARSettings.DefaultInstance, AppSettings.GetSetting(entry.Key));
            }
        }

        /// <summary>
        /// What a launch and an activation of a new instance start.
        /// </summary>
        private void Start()
        {
            SeedSettings();
            TraceLogger.Init();
            AppState.Instance.LoadState();
            HacLogger.DefaultInstance.StartAnalytics();
            POIFetcher = new POIFetcher();
            if (AppSettings.GetSetting<bool>("ClearPOICache"))
            {
                POIFetcher.ClearPOICache();
                AppSettings.SaveSetting("ClearPOICache", false);
            }

            if (AppSettings.GetSetting<bool>("Favorites_enabled"))
            {
                Favorite = new Favorites();
                Favorite.InitilizeAccount();
            }
        }

        private void Stop()
        {
            AppState.Instance.SaveState();
            HacLogger.DefaultInstance.StopAnalytics(AnalyticsEvent.EventType.AppShutDown);
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            CurrentLaunchCount = AppSettings.GetSetting<int>("LaunchCount") + 1;
            AppSettings.SaveSetting("LaunchCount", CurrentLaunchCount);
            this.Start();
            StartPeriodicAgent();
        }

        /// <summary>
        /// Registers the live-tile agent (the manifest's BackgroundServiceAgent) as the
        /// application's periodic task; tells the user when the phone refuses it.
        /// </summary>
        private static void StartPeriodicAgent()
        {
            if (ScheduledActionService.Find("CityLensLiveTilesAgent") != null)
            {
                ScheduledActionService.Remove("CityLensLiveTilesAgent");
            }

            try
            {
                ScheduledActionService.Add(new PeriodicTask("CityLensLiveTilesAgent") { Description = StringResources.wpcl_BackgroundAgentDescription });
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show(StringResources.wpcl_BackgroundAgentDisabledWarning);
            }
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            ResumeDownload = true;
            if (e.IsApplicationInstancePreserved)
            {
                HacLogger.DefaultInstance.StartAnalytics();
            }
            else
            {
                CurrentLaunchCount = AppSettings.GetSetting<int>("LaunchCount");
                this.Start();
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            this.Stop();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            this.Stop();
            TraceLogger.Shutdown();
        }

        /// <summary>
        /// Shows the hub with the place file another application handed over
        /// ("/FileTypeAssociation?fileToken=...").
        /// </summary>
        private class AssociationUriMapper : UriMapperBase
        {
            public override Uri MapUri(Uri uri)
            {
                string text = uri.OriginalString;
                int tokenIndex = text.IndexOf("fileToken=", StringComparison.Ordinal);
                return text.StartsWith("/FileTypeAssociation", StringComparison.Ordinal) && tokenIndex > 0
                    ? new Uri("/UI/Category.xaml?FileToken=" + text.Substring(tokenIndex + "fileToken=".Length), UriKind.Relative)
                    : uri;
            }
        }
    }
}
