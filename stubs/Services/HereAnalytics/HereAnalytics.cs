// Stands in for the HERE analytics library (HERE.Analytics, HERE.Analytics.Phone,
// HERE.Analytics.Model, HERE.Common). Plain: the client keeps the events it is sent in
// Client.Events, for the phone program to print; nothing is sent anywhere. The user's opt-out is
// kept in the phone store between launches, as the library keeps it.
namespace HERE.Analytics
{
    using System;
    using System.Collections.Generic;
    using System.IO.IsolatedStorage;
    using System.Threading;
    using System.Threading.Tasks;
    using HERE.Analytics.Phone;

    /// <summary>
    /// The analytics client.
    /// </summary>
    public class Client : IDisposable
    {
        /// <summary>
        /// The phone-store setting that keeps the user's opt-out.
        /// </summary>
        private const string OptOutKey = "HERE.Analytics.OptOut";

        private bool disposed;

        /// <summary>
        /// Every event tracked so far, oldest first.
        /// </summary>
        public static readonly List<AnalyticsEvent> Events = new List<AnalyticsEvent>();

        /// <summary>
        /// The feedback pages asked for so far.
        /// </summary>
        public static readonly List<FeedbackConfig> Feedbacks = new List<FeedbackConfig>();

        /// <summary>
        /// Makes a client with the write key, configuration and location resolver.
        /// </summary>
        public Client(string writeKey, Config configuration, object userLocationResolver)
        {
        }

        /// <summary>
        /// Gets whether the user opted out of analytics: read from the phone store, so an emptied store has not.
        /// </summary>
        public bool OptOut
        {
            get { return IsolatedStorageSettings.ApplicationSettings.Contains(OptOutKey) && (bool)IsolatedStorageSettings.ApplicationSettings[OptOutKey]; }
        }

        /// <summary>
        /// Sets up the analytics stack for the application version.
        /// </summary>
        public static void Initialize(string applicationVersion)
        {
        }

        /// <summary>
        /// Records the user's choice in the phone store.
        /// </summary>
        public void SetOptOut(bool value, string currentScreen)
        {
            IsolatedStorageSettings.ApplicationSettings[OptOutKey] = value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Keeps the event.
        /// </summary>
        public Task TrackAsync(AnalyticsEvent ev)
        {
            this.Keep(ev);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the event of the application's end.
        /// </summary>
        public void TrackShutdownEvent(AnalyticsEvent ev)
        {
            this.Keep(ev);
        }

        /// <summary>
        /// Opens the feedback page: kept in Feedbacks.
        /// </summary>
        public void LaunchFeedback(IAnalyticsNavigator navigator, FeedbackConfig config)
        {
            lock (Events)
            {
                Feedbacks.Add(config);
            }
        }

        /// <summary>
        /// Ends the client: later events are not kept.
        /// </summary>
        public void Dispose()
        {
            this.disposed = true;
        }

        private void Keep(AnalyticsEvent ev)
        {
            lock (Events)
            {
                if (!this.disposed && !this.OptOut)
                {
                    Events.Add(ev);
                }
            }
        }
    }

    /// <summary>
    /// The client's configuration.
    /// </summary>
    public class Config
    {
        public string Host { get; set; }
        public bool IsChinaVariant { get; set; }
    }

    /// <summary>
    /// One analytics event.
    /// </summary>
    public class AnalyticsEvent
    {
        /// <summary>
        /// Kinds of event.
        /// </summary>
        public enum EventType
        {
            AppStartup,
            AppShutDown,
            InfoEvent
        }

        public string CurrentScreen { get; set; }
        public string HereKind { get; set; }
        public EventType Type { get; set; }
        public string EventId { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }

    /// <summary>
    /// A service that analytics are collected for.
    /// </summary>
    public interface IAnalyticsService
    {
    }

    /// <summary>
    /// Gives the user's position.
    /// </summary>
    public interface IUserLocationService<T>
    {
        event EventHandler AccuracyImprovedEvent;

        Task<T> GetCurrentLocationAsync(CancellationToken cancellationToken);

        double CalculateDistanceMeters(T startPoint, T endPoint);
    }

    /// <summary>
    /// Turns a position into an address.
    /// </summary>
    public interface IReverseGeocodingService<T>
    {
        Task<HERE.Analytics.Model.Location> ReverseGeocodeLocationAsync(T coordinate, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Resolves the user's location for events from a position source and a reverse geocoder.
    /// </summary>
    public class UserLocationResolver<T>
    {
        public UserLocationResolver(IUserLocationService<T> locationService, IReverseGeocodingService<T> reverseGeocodingService)
        {
        }
    }
}

namespace HERE.Analytics.Model
{
    using System.Collections.Generic;

    /// <summary>
    /// A place of an event.
    /// </summary>
    public class Location
    {
        public string ThreeLetterCountryCode { get; set; }
        public string Region { get; set; }
        public string City { get; set; }
    }

    /// <summary>
    /// Arguments of a log message.
    /// </summary>
    public class SerializeableDictionary : Dictionary<string, object>
    {
    }
}

namespace HERE.Analytics.Phone
{
    using System;
    using Microsoft.Phone.Controls;

    /// <summary>
    /// Navigates to the library's pages.
    /// </summary>
    public interface IAnalyticsNavigator
    {
        void Navigate(Uri uri);
    }

    /// <summary>
    /// What the feedback page asks about.
    /// </summary>
    public class FeedbackConfig
    {
        /// <summary>
        /// The feedback service's environments.
        /// </summary>
        public enum FeedbackEnvironment
        {
            Production,
            Staging
        }

        public FeedbackConfig(string projectId)
        {
            this.ProjectId = projectId;
        }

        public string SourceId { get; set; }
        public string ProjectId { get; set; }
        public FeedbackEnvironment Environment { get; set; }
        public string Release { get; set; }
        public string ApplicationName { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public string GenericName1 { get; set; }
        public string GenericValue1 { get; set; }
        public bool EmailOptIn { get; set; }

        /// <summary>
        /// Time since feedback was last sent for the project and version: none is ever sent here.
        /// </summary>
        public static TimeSpan? GetTimeSinceLastSuccessfulSubmit(string projectId, string version)
        {
            return null;
        }
    }
}

namespace HERE.Common
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The library's log.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Log levels.
        /// </summary>
        public enum Level
        {
        }
    }

    /// <summary>
    /// Helpers the library adds.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Raises the handler with the sender.
        /// </summary>
        public static void Notify(this object sender, EventHandler handler)
        {
            handler(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Adds each entry of the other dictionary.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            foreach (KeyValuePair<TKey, TValue> pair in source)
            {
                target.Add(pair.Key, pair.Value);
            }
        }
    }
}
