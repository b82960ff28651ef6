/*
 * Sends the app's usage analytics through one shared HacLogger that wraps an analytics Client. The
 * static constructor builds a table that maps each event to a default screen name, then
 * initializes the Client library once. The first read of DefaultInstance builds the instance,
 * which creates the Client with the write key from app settings and a location resolver backed by
 * the AR engine. Every LogEvent overload ends in one path that drops events for opted-out users,
 * picks the screen and hands an info event to the Client. StopAnalytics sends a shutdown event,
 * disposes the Client and clears the shared instance, so the next DefaultInstance read starts a
 * fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using TelmeVik;
using AR = TelmeVik;
using HERE.Analytics;
using HERE.Common;
using System.Device.Location;
using HERE.Analytics.Phone;

namespace Nokia.CityLens.BL
{
    /// <summary>
    /// Wrapper for HacLoggingService. Provides support for shared instance as well as opt in/opt out.
    /// </summary>
    public class HacLogger : IAnalyticsService
    {
        #region Members
        /// <summary>
        /// Default screen name for each event, used by LogEvent when the caller passes no screen.
        /// Events absent from it, such as ScbeError or PoiClick, fall back to "StartScreen".
        /// </summary>
        private static Dictionary<NACLogEvent, string> eventToScreenMap;
        #endregion

        #region NACLogEvent Enum
        /// <summary>
        /// Events logged by NAC.
        /// </summary>
        public enum NACLogEvent
        {
            /// <summary>
            /// ToString on a member becomes the EventId sent to the Client, so renaming a member
            /// changes the reported event id.
            /// </summary>
            Download,
            TotalDistanceTraveled,
            CacheRead,
            SavedSearchLaunch,
            MenuTosLaunch,
            MenuAboutLaunch,
            MenuSrvcTosPrivacyLaunch,
            MenuPrivacyLaunch,
            MenuTermsPrivacyLaunch,
            MenuImprovementProgramLaunch,
            MenuUsefulInformationLaunch,
            MenuNoticesLaunch,
            MenuReportAPlaceLaunch,
            ViewSwitch,
            Search,
            PoiClick,
            Bandwidth,
            Bearer,
            LaunchCount,
            CompassHeading,
            OcclusionSystem,
            PinnedSearchToStart,
            PinnedCategoryToStart,
            QuickPDCMoreInfo,
            QuickPDCShare,
            QuickPDCDirections,
            QuickPDCRemoveFavorite,
            QuickPDCAddFavorite,
            PauseViewFinder,
            PlayViewFinder,
            MapViewMarkerClickedToOpenPDC,
            GPSAccuracy,
            GetFavourites,
            CategoryButtonClick,
            ScbeCrash,
            ScbeError,
        };
        #endregion

        /// <summary>
        /// Provides Logging functionality for analytics data
        /// </summary>
        private static HacLogger hacLogger = null;

        /// <summary>
        /// Client object used to track analytics data. 
        /// </summary>
        private Client client;

        /// <summary>
        /// Handle to private member to allow easy access if needed.
        /// </summary>
        private App currentApp;

        #region Constructors

        /// <summary>
        /// Initializes static members of the <see cref="HacLogger"/> class.
        /// Builds the event to screen map and initializes the analytics stack.
        /// </summary>
        static HacLogger()
        {
            // Built once per app domain, before any HacLogger member is used. Events may be left
            // out, because LogEvent falls back to "StartScreen" for them.
            eventToScreenMap = new Dictionary<NACLogEvent, string>() 
            {
                { NACLogEvent.Download, "MainPage" },
                { NACLogEvent.TotalDistanceTraveled, "StartScreen" },
                { NACLogEvent.GPSAccuracy, "StartScreen" },
                { NACLogEvent.CacheRead, "MainPage" },
                { NACLogEvent.SavedSearchLaunch, "SearchPage" },
                { NACLogEvent.MenuTosLaunch, "StartScreen" },
                { NACLogEvent.MenuAboutLaunch, "AboutPage" },
                { NACLogEvent.MenuSrvcTosPrivacyLaunch, "TermsOfServicePage" },
                { NACLogEvent.MenuPrivacyLaunch, "AboutPage" },
                { NACLogEvent.ViewSwitch, "MainPage" },
                { NACLogEvent.Search, "SearchPage" },
                { NACLogEvent.PinnedSearchToStart, "SearchPage" },
                { NACLogEvent.QuickPDCMoreInfo, "QuickPDCView" },
                { NACLogEvent.QuickPDCShare, "QuickPDCView" },
                { NACLogEvent.QuickPDCDirections, "QuickPDCView" },
                { NACLogEvent.QuickPDCAddFavorite, "QuickPDCView" },
                { NACLogEvent.QuickPDCRemoveFavorite, "QuickPDCView" },
                { NACLogEvent.Bandwidth, "StartScreen" },
                { NACLogEvent.Bearer, "StartScreen" },
                { NACLogEvent.MenuTermsPrivacyLaunch, "TermsPrivacyPage" },
                { NACLogEvent.MenuImprovementProgramLaunch, "ImprovementProgramPage" },
                { NACLogEvent.MenuUsefulInformationLaunch, "UsefulInformationPage" },
                { NACLogEvent.MenuNoticesLaunch, "NoticesPage" },
                { NACLogEvent.MenuReportAPlaceLaunch, "ReportAPlacePage" },
                { NACLogEvent.LaunchCount, "StartScreen" },
                { NACLogEvent.CompassHeading, "MainPage" },
                { NACLogEvent.OcclusionSystem, "MainPage" },
                { NACLogEvent.PinnedCategoryToStart, "CategoryPage" },
                { NACLogEvent.PauseViewFinder, "MainPage"},
                { NACLogEvent.PlayViewFinder, "MainPage"},
                { NACLogEvent.GetFavourites, "FavoritesPage"},
                { NACLogEvent.CategoryButtonClick, "CategoryPage" },
                { NACLogEvent.ScbeCrash, "StartScreen"},
            };

            // Runs after the map is built and before any instance constructor, so the library is
            // initialized with the app version before InitializeAnalytics creates a Client.
            Client.Initialize(DeviceInfo.CityLensVersionId);
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="HacLogger" /> class from being created.
        /// </summary>
        private HacLogger()
        {
            // Null when Application.Current is not an App. StartAnalytics, StopAnalytics,
            // LogException and the OptOut setter all read currentScreen from it.
            this.currentApp = Application.Current as App;
            this.IsAnalyticsRunning = false;

            // The Client is created here, so OptIn, OptOut and every tracking call can use it from
            // the first DefaultInstance read.
            InitializeAnalytics();
        }

        #endregion

        #region Analytics

        /// <summary>
        /// True from the end of InitializeAnalytics until StopAnalytics. It is only reported; no
        /// tracking method in this class checks it.
        /// </summary>
        public bool IsAnalyticsRunning { get; private set; }

        private void InitializeAnalytics()
        {
            // The host and the China-variant flag from App reach the Client through this
            // configuration object.
            var configuration = new HERE.Analytics.Config
            {
                Host = "https://api.segment.io",
                IsChinaVariant = App.IsChinaVariant()
            };

            var userLocationService = new UserLocationService();
            var reverseGeocodingService = new ReverseGeocodingService();
            // The resolver combines the two nested services below: the current position from the
            // AR engine and a country and city lookup from the engine's reverse geocoder.
            var userLocationResolver = new UserLocationResolver<GeoCoordinate>(userLocationService, reverseGeocodingService);

            // The Client lives as long as this instance and is disposed in StopAnalytics.
            this.client = new Client(WriteKey, configuration, userLocationResolver);

            this.IsAnalyticsRunning = true;
        }

        private void UninitializeAnalytics()
        {
            // Only clears the flag; StopAnalytics disposes the Client.
            this.IsAnalyticsRunning = false;
        }        

        /// <summary>
        /// Logs the message.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="message">The message.</param>
        /// <param name="args">The arguments.</param>
        private static void OnAnalyticsLogMessage(Logger.Level level, string message, HERE.Analytics.Model.SerializeableDictionary args)
        {
            if (args != null)
            {
                message = args.Keys.Aggregate(message, (current, key) => current + string.Format(" {0}: {1},", key ?? "", args[key]));
            }

            string output = string.Format("{0}: {1}", level.ToString("F"), message);
        }

        /// <summary>
        /// Gets the default HAC logger.
        /// </summary>
        /// <value>The default logger.</value>
        public static HacLogger DefaultInstance
        {
            get
            {
                // Created lazily on first read. After StopAnalytics clears the field, the next
                // read builds a new instance and a new Client.
                if (HacLogger.hacLogger == null)
                {
                    HacLogger.hacLogger = new HacLogger();
                }

                return HacLogger.hacLogger;
            }
        }

        public void StartAnalytics()
        {
            // The startup event takes the App's current screen rather than the event-to-screen
            // map. It goes through TrackEvent, so this method returns without waiting for the
            // send.
            TrackEvent(new AnalyticsEvent()
            {
                CurrentScreen = this.currentApp.currentScreen,
                HereKind = "AppUsage",
                Type = AnalyticsEvent.EventType.AppStartup
            });
        }

        /// <summary>
        /// The shutdown event always carries "sessionDuration" from Utility.TimeSinceStartup. Any
        /// additionalParameters are merged in after it.
        /// </summary>
        public void StopAnalytics(AnalyticsEvent.EventType shutdownEventType, Dictionary<string, object> additionalParameters = null)
        {
            var shutdownEvent = new AnalyticsEvent()
            {
                CurrentScreen = this.currentApp.currentScreen,
                HereKind = "AppUsage",
                Type = shutdownEventType,
                Parameters = new Dictionary<string, object> { { "sessionDuration", Utility.TimeSinceStartup } }
            };

            if (additionalParameters != null)
            {
                shutdownEvent.Parameters.AddRange(additionalParameters);
            }

            // Shutdown events use TrackShutdownEvent instead of TrackAsync. This one is handed
            // over before the Client is disposed below.
            this.client.TrackShutdownEvent(shutdownEvent);

            UninitializeAnalytics();

            // Need to dispose and kill singleton to get everything cleaned up they way we expect
            client.Dispose();
            // Clearing the field makes the next DefaultInstance read build a fresh instance and
            // Client instead of returning this one.
            hacLogger = null;
        }

        private static string WriteKey
        {
            get
            {
                // Read from app settings on each access, which happens only when a Client is
                // created.
                return AppSettings.GetSetting("HAC_HacWriteKey");
            }
        }

        #endregion

        #region Navigation
        public void LaunchFeedbackPage(NavigationService navigator, FeedbackConfig config)
        {
            // Wraps the NavigationService so the Client can open the feedback page through
            // IAnalyticsNavigator.Navigate.
            client.LaunchFeedback(new AnalyticsNavigator(navigator), config);
        }
        #endregion


        #region LogEvent

        public void LogEvent(NACLogEvent nacEvent)
        {
            // Sends the event with no parameters and the mapped screen.
            this.LogEvent(nacEvent, null, null);
        }

        /// <summary>
        /// Logs the given event with an optional single parameter.
        /// </summary>
        /// <param name="nacEvent">Event name</param>
        /// <param name="param">The parameter.</param>
        /// <param name="value">The value.</param>
        /// <param name="currentScreen">The current screen.</param>
        public void LogEvent(NACLogEvent nacEvent, string param, string value, string currentScreen=null)
        {
            Dictionary<string, string> eventParams = null;
            // A parameter is sent only when both its name and its value are non-null. Otherwise
            // eventParams stays null and the event gets an empty parameter set; for example,
            // LogEvent(Search, "term", null) sends Search with no parameters.
            if (param != null && value != null)
            {
                eventParams = new Dictionary<string, string>();
                eventParams.Add(param, value);
            }

            LogEvent(nacEvent, eventParams, currentScreen);
        }

        public void LogEvent(NACLogEvent nacEvent, Dictionary<string, string> eventParams, string currentScreen=null)
        {
            // OptIn reads the Client's OptOut flag, so opted-out users send nothing through any
            // LogEvent overload. StartAnalytics, StopAnalytics, LogException and RecordEvent make
            // no such check.
            if (!this.OptIn)
            {
                return; // Don't attach any hls submission
            }

            // The enum name becomes the EventId; for example, NACLogEvent.PoiClick is sent as
            // "PoiClick".
            string evtName = nacEvent.ToString();
            // A non-empty screen passed by the caller wins. For null or empty, the map is used:
            // Search gives "SearchPage", and the unmapped ScbeError gives "StartScreen".
            if (String.IsNullOrEmpty(currentScreen))
            {
                if (!eventToScreenMap.TryGetValue(nacEvent, out currentScreen))
                {
                    currentScreen = "StartScreen";
                }
            }

            // Parameters is never null here: it holds either the converted eventParams or an empty
            // dictionary.
            AnalyticsEvent ev = new AnalyticsEvent()
            {
                CurrentScreen = currentScreen,
                HereKind = "AppUsage",
                Type = AnalyticsEvent.EventType.InfoEvent,
                EventId = evtName,
                Parameters = eventParams != null ? ConvertEventParamsToAnalyticsParams(eventParams) : new Dictionary<string, object>()
            };

            TrackEvent(ev);
        }

        /// <summary>
        /// Tracks the given exception as a shutdown event.
        /// </summary>
        /// <param name="exceptionObject">The exception object.</param>
        public void LogException(Exception exceptionObject)
        {
            // exceptionObject must not be null. StackTrace is null for an exception that was
            // created but never thrown, and that null is sent as is.
            Dictionary<string, object> parameters = new Dictionary<string, object>() 
			{
				{"ExceptionMessage", exceptionObject.Message},
				{"ExceptionStackTrace", exceptionObject.StackTrace},
				{"Exception", exceptionObject.ToString() }
		    };

            // Reported as an AppShutDown event through TrackShutdownEvent. Unlike StopAnalytics,
            // this keeps the Client alive and keeps the shared instance.
            var exceptionEvent = new AnalyticsEvent()
            {
                Type = AnalyticsEvent.EventType.AppShutDown,
                CurrentScreen = this.currentApp.currentScreen,
                HereKind = "AppUsage",
                Parameters = parameters
            };

            this.client.TrackShutdownEvent(exceptionEvent);
        }

        private static Dictionary<string, object> ConvertEventParamsToAnalyticsParams(Dictionary<string, string> param) 
        {
            // Entries with null values are dropped into a new dictionary; for example, {a="1",
            // b=null} becomes {a="1"}.
            return param.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => (object)pair.Value);
        }

        private async void TrackEvent(AnalyticsEvent ev, int importanceLevel = 0)
        {
            // Callers of TrackEvent return as soon as the Client's send starts; they do not wait
            // for it to finish.
            await TrackEventAsync(ev, importanceLevel);
        }

        private Task TrackEventAsync(AnalyticsEvent ev, int importanceLevel = 0)
        {
            // Every event tracked by this class, other than shutdown and exception events, passes
            // through this single call to the Client.
            return this.client.TrackAsync(ev);
        }   

        private static void LogAnalyticsEvent(AnalyticsEvent ev)
        {
            var message = string.Format(@"
<----->
Analytics Event
Type: {0}
Screen: {1}
EventId: {2}
HereKind: {3}
<----->
", ev.Type, ev.CurrentScreen, ev.EventId, ev.HereKind);
           
        }
        #endregion

        #region Obtain/OptIns

        /// <summary>
        /// Gets a value indicating whether opt in.
        /// </summary>
        /// <value><c>true</c> if opt in; otherwise, <c>false</c>.</value>
        public bool OptIn
        {
            get
            {
                // OptIn holds no state of its own; it is the negation of OptOut, which lives in
                // the Client. Setting OptIn to false calls SetOptOut(true, current screen).
                return !this.OptOut;
            }
            set
            {
                this.OptOut = !value;
            }
        }
        #endregion

        #region Telemetry url methods

        /// <summary>
        /// Records the analytics event to track usage.
        /// </summary>
        /// <param name="ev">The event.</param>
        /// <param name="importanceLevel">The importance level of the event.</param>
        public async void RecordEvent(AnalyticsEvent ev, int importanceLevel)
        {
            // Public entry point for events that callers build themselves. Unlike LogEvent, it
            // makes no OptIn check.
            await this.TrackEventAsync(ev, importanceLevel);
        }
        #endregion

        #region ReachabilityEvent

        /// <summary>
        /// Only stored here; nothing in this class reads it.
        /// </summary>
        public bool IsProbeDisabled { get; set; }
        #endregion

        #region OptOut
        /// <summary>
        /// Gets or sets a value indicating whether the user has opted out of analytics.
        /// </summary>
        /// <value><c>true</c> if opted out; otherwise, <c>false</c>.</value>
        public bool OptOut
        {
            get
            {
                return this.client.OptOut;
            }
            set
            {
                // The App's current screen is passed along with the change, so a current App must
                // exist.
                this.client.SetOptOut(value, currentApp.currentScreen);
            }
        }
        #endregion

        #region private classes
        /// <summary>
        /// Handle to provide proper location for HAC
        /// </summary>
        private class UserLocationService : IUserLocationService<GeoCoordinate>
        {
            public event EventHandler AccuracyImprovedEvent;
            
            public Task<GeoCoordinate> GetCurrentLocationAsync(System.Threading.CancellationToken cancellationToken)
            {
                // The position comes from the AR engine's shared instance rather than a new
                // location request, so it is whatever the engine last held.
                var location = AR.Engine.AREngine.DefaultInstance.Location;
                // A missing or unknown coordinate gives a completed task with a null result, not
                // an error.
                if (location != null && !location.IsUnknown)
                {
                    return Task.FromResult(location);
                }
                else
                {
                    return Task.FromResult<GeoCoordinate>(null);
                }
            }

            public double CalculateDistanceMeters(GeoCoordinate startPoint, GeoCoordinate endPoint)
            {
                // GeoCoordinate.GetDistanceTo returns meters. It throws when either point is
                // unknown, and both points must be non-null.
                return startPoint.GetDistanceTo(endPoint);
            }

            public void OnAccuracyIgnored()
            {
                // The event is raised through Notify only when it has at least one subscriber.
                if (this.AccuracyImprovedEvent != null)
                {
                    this.Notify(this.AccuracyImprovedEvent);
                }
            }
        }

        /// <summary>
        /// Handle to provide reverse geocoding functionalities.
        /// </summary>
        private class ReverseGeocodingService : IReverseGeocodingService<GeoCoordinate>
        {
            public async Task<HERE.Analytics.Model.Location> ReverseGeocodeLocationAsync(GeoCoordinate coordinate, System.Threading.CancellationToken cancellationToken)
            {
                // This completion source bridges the callback-based geocoder to a Task. The
                // handler and the cancel action both try to complete it, and whichever runs first
                // decides the outcome.
                var locationTcs = new TaskCompletionSource<HERE.Analytics.Model.Location>();
#pragma warning disable 219

                AR.Engine.ReverseGeoAvailableHandler handler = null;
                AR.Engine.IReverseGeoCoder geoCoder = AR.Engine.ReverseGeoCoder.DefaultInstance;

                // The handler unsubscribes itself first, so a later reply for another request
                // cannot reach this completion source.
                handler = (sender, args) =>
                {
                    geoCoder.ReverseGeoEvent -= handler;

                    AR.Engine.CanonicalGeoAddress address = args.ReverseGeoAddress;

                    // Region is always an empty string; only the country code and city come from
                    // the reply.
                    var location = new HERE.Analytics.Model.Location
                    {
                        ThreeLetterCountryCode = address.CountryCode,
                        Region = "",
                        City = address.City
                    };

                    // Keeps a reply that arrives after cancellation from changing the
                    // already-cancelled task.
                    if (!locationTcs.Task.IsCompleted)
                    {
                        locationTcs.TrySetResult(location);
                    }
                };

                Action action = () =>
                                {
                                    geoCoder.ReverseGeoEvent -= handler;
                                    if (!locationTcs.Task.IsCompleted)
                                    {
                                        // TrySetCanceled makes the awaiting caller throw
                                        // TaskCanceledException, and does nothing when a reply
                                        // completed the task meanwhile.
                                        locationTcs.TrySetCanceled();
                                    }
                                };

                // If the token is already cancelled, Register runs the action at once and the
                // await below throws. Disposing the registration when the method exits keeps the
                // action from running after a result has arrived.
                using (cancellationToken.Register(action))
                {
                    geoCoder.ReverseGeoEvent += handler;
                    
                    // The reply comes back through ReverseGeoEvent. If it never arrives and the
                    // token is never cancelled, the await does not finish.
                    geoCoder.ReverseGeoCode(coordinate);

                    return await locationTcs.Task;
                }

#pragma warning restore 219
            }
        }

        private class AnalyticsNavigator : IAnalyticsNavigator
        {
            /// <summary>
            /// The page's NavigationService, kept so the Client's feedback flow can navigate within
            /// the app.
            /// </summary>
            private NavigationService _service;

            public AnalyticsNavigator(NavigationService service)
            {
                _service = service;
            }

            public void Navigate(Uri uri)
            {
                _service.Navigate(uri);
            }
        } 
        #endregion
    }
}
