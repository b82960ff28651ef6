/*
 * Tests the app's start-up as a phone would run it. Phone clears or keeps isolated storage, stores
 * the local places server's addresses, builds App, raises the launching event and drains the UI
 * queue. The tests then check the seeded settings, the services and analytics, and that state,
 * launch count and trace logs carry over a closing and a fresh process.
 */
namespace CityLens.Tests
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using HERE.Analytics;
    using Microsoft.Phone.Shell;
    using Nokia.CityLens;
    using Nokia.CityLens.BL;
    using Stubs;
    using TelmeVik.Engine;
    using Xunit;
    using AppSettings = CityLensLiveTilesAgent.AppSettings;

    /// <summary>
    /// Starts the app as the phone does: an empty phone store, the replacement server's addresses
    /// kept in the settings before launch, then App from App.xaml and its launching event.
    /// </summary>
    internal static class Phone
    {
        /// <summary>
        /// Started once, the first time Phone is touched, and shared by every test; paths are
        /// appended to its address with no separator.
        /// </summary>
        internal static readonly string Server = new PlacesServer(Path.Combine(AppContext.BaseDirectory, "sample.json")).Start(0);

        internal static App Launch(bool emptyStore = true)
        {
            // Passing false keeps the previous run's settings and files, which is how the restart
            // test imitates a second run.
            if (emptyStore)
            {
                IsolatedStorageSettings.ClearStore();
            }

            // Saved before App is built so the launch finds these addresses; the first test checks
            // that they survive the app's seeding of defaults.
            AppSettings.SaveSetting("Places_baseUrlForExplore", Server + "places/v1/discover/explore?");
            AppSettings.SaveSetting("Places_baseUrlForSearch", Server + "places/v1/discover/search?");
            AppSettings.SaveSetting("ReverseGeo_ServiceUrl", Server + "revgeocode?");
            App app = new App();
            PhoneApplicationService.Current.RaiseLaunching();
            // App.POIFetcher is static and outlives one launch, so places cached by an earlier
            // test in the same process are dropped here.
            App.POIFetcher.ClearPOICache();
            // With a zero time, Run returns once nothing is queued and no timer is due, so work
            // posted during launching has run before the app is returned.
            Deployment.Current.Dispatcher.Run(TimeSpan.Zero);
            return app;
        }

        /// <summary>Runs the UI thread (at least once) until the condition holds (at most 20 s).</summary>
        internal static void Pump(Func<bool> done)
        {
            // The do-while always runs at least one 50 ms pass; 400 passes cap it at 20 s, and a
            // timeout returns quietly, leaving the caller's asserts to fail.
            int i = 0;
            do
            {
                Deployment.Current.Dispatcher.Run(TimeSpan.FromMilliseconds(50));
            }
            while (!done() && ++i < 400);
        }
    }

    public class AppTests
    {
        [Fact]
        public void LaunchSeedsSettingsKeepsHostValuesAndStartsServices()
        {
            Phone.Launch();

            Assert.True(AppSettings.GetSetting<bool>("Cache_enabled"));
            Assert.Equal("30", AppSettings.GetSetting<string>("Download_timeout"));
            Assert.Equal(Phone.Server + "places/v1/discover/search?", AppSettings.GetSetting("Places_baseUrlForSearch"));
            Assert.Equal(Phone.Server + "revgeocode?", ARSettings.DefaultInstance.ReverseGeoServiceUrl);
            Assert.False(App.IsChinaVariant());
            Assert.NotNull(App.Favorite);
            Assert.Contains(Client.Events, e => e.Type == AnalyticsEvent.EventType.AppStartup);
        }

        [Fact]
        public void StateAndLaunchCountSurviveARestart()
        {
            Phone.Launch();
            int launches = App.CurrentLaunchCount;
            AppState.Instance.Location = new System.Device.Location.GeoCoordinate(52.5171, 13.385);
            AppState.Instance.SetSelectionCount(Categories.Sights, 3);
            PhoneApplicationService.Current.RaiseClosing();
            // as if a later run ended without closing: its trace log and the one before it are left
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamWriter older = new StreamWriter(store.CreateFile("cltlprev.txt")), last = new StreamWriter(store.CreateFile("cltl.txt")))
            {
                older.Write("older run");
                last.Write("last run");
            }

            // a new process: no AppState yet
            typeof(AppState).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Clearing the private static instance fields through reflection makes both singletons
            // be rebuilt from storage, as in a new process.
            typeof(TraceLogger).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Phone.Launch(emptyStore: false);

            Assert.Equal(launches + 1, App.CurrentLaunchCount);
            Assert.Equal(52.5171, AppState.Instance.Location.Latitude);
            Assert.Equal(Categories.Sights, AppState.Instance.CategoryHistory.Keys.First());
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamReader previous = new StreamReader(store.OpenFile("cltlprev.txt", FileMode.Open)))
            {
                // The log of the run that ended without closing moved to cltlprev.txt at launch,
                // replacing the older one.
                Assert.Equal("last run", previous.ReadToEnd());
            }
        }
    }
}
