/*
 * Loads places through the shared App.POIFetcher the way MainPage does, for a category, a search,
 * the built-in famous places and a shared file. Load sets the App fields the fetcher reads,
 * subscribes to its completion event and waits until the reported error arrives and no download is
 * running. The places then appear as the engine's ARItems. Other tests check the location cache,
 * the bounding box and the saved search list.
 */
namespace CityLens.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Device.Location;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using Microsoft.Phone.Net.NetworkInformation;
    using Nokia.CityLens;
    using Nokia.CityLens.BL;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using Windows.Phone.Storage.SharedAccess;
    using Xunit;
    using AppSettings = CityLensLiveTilesAgent.AppSettings;

    /// <summary>Places for a category, a search, the famous places and a shared file, through POIFetcher as MainPage calls it.</summary>
    public class PlacesTests
    {
        /// <summary>
        /// The sample spot, the same position the page tests report.
        /// </summary>
        private static readonly GeoCoordinate Sample = new GeoCoordinate(52.51710, 13.38500);

        /// <summary>
        /// Written by the FetchCompleted handler; null means no completion has arrived yet.
        /// </summary>
        private ARErrors? result;

        /// <summary>Loads the category's places as MainPage does; the error reported (null: none).</summary>
        private ARErrors? Load(Categories category, GeoCoordinate at = null, string search = "")
        {
            App.SelectedCategory = category;
            App.SearchText = search;
            App.POIFetchDistance = 50;
            POIFetcher fetcher = App.POIFetcher;
            this.result = null;
            // Handlers are added to the shared fetcher on every call, so earlier ones keep
            // running; all of them write the same field.
            fetcher.FetchCompleted += (error, items) => this.result = error;
            fetcher.DownloadStarted += () => { };
            var directives = new Dictionary<string, object> { { "Title", category.ToString() } };
            // A false result means no fetch started (no network or an unknown position, as the
            // error test shows), so there is nothing to wait for and null is returned.
            if (!fetcher.GetPOIList(at ?? Sample, directives).Result)
            {
                return null;
            }

            Phone.Pump(() => this.result != null && !fetcher.isDownloadInProgress);
            // A zero-length run drains whatever the completion queued, so the engine's items are
            // in place before the caller reads them.
            Deployment.Current.Dispatcher.Run(TimeSpan.Zero);
            return this.result;
        }

        private static IEnumerable<POIItem> Shown()
        {
            return AREngine.DefaultInstance.ARItems.Cast<POIItem>();
        }

        [Fact]
        public void CategoryLoadsFromTheServerAndNamesTheCity()
        {
            App app = Phone.Launch();
            Assert.Equal(ARErrors.OK, this.Load(Categories.Food));
            Assert.Contains(Shown(), p => p.Title == "Café Linden" && p.Address.StartsWith("Unter den Linden") && p.Distance > 0 && p.Star4.EndsWith("dark_theme_full_star.png"));
            Assert.All(Shown(), p => Assert.Equal("/Data/PoiCategoryFoodSmall.png", p.Icon));
            Assert.Equal("Berlin", app.CityName);
        }

        [Fact]
        public void SearchLoadsMatchingPlacesAndIsSaved()
        {
            Phone.Launch();
            Assert.Equal(ARErrors.OK, this.Load(Categories.Search, search: "Hotel"));
            // Each place must contain "hotel", in any case, in either its title or its category
            // id.
            Assert.All(Shown(), p => Assert.Contains("hotel", p.Title + p.CategoryId, StringComparison.OrdinalIgnoreCase));
            Assert.Equal("Hotel", SavedSearches.SearchList.Last().Key);
        }

        [Fact]
        public void FamousAndSharedFilePlacesComeWithoutTheServer()
        {
            Phone.Launch();
            Assert.Equal(ARErrors.OK, this.Load(Categories.Famous));
            Assert.Contains(Shown(), p => p.Title == "Brandenburger Tor");

            string file = Path.GetTempFileName();
            // The token refers to a file that does not exist, which comes back as a parse error
            // rather than as no result.
            App.FileToken = SharedStorageAccessManager.AddFile(file + ".gone");
            Assert.Equal(ARErrors.Parse, this.Load(Categories.SharedFile));
            File.WriteAllText(file, "{\"results\":{\"items\":[{\"id\":\"s1\",\"title\":\"Shared place\",\"position\":[52.5,13.4],\"category\":{\"id\":\"hotel\",\"title\":\"Hotel\"},\"distance\":10}]}}");
            App.FileToken = SharedStorageAccessManager.AddFile(file);
            Assert.Equal(ARErrors.OK, this.Load(Categories.SharedFile));
            Assert.Equal("Shared place", Shown().Single().Title);
        }

        [Fact]
        public void CacheServesTheSameSpotAndIsClearedAfterMoving()
        {
            Phone.Launch();
            Assert.Equal(ARErrors.OK, this.Load(Categories.All));
            Phone.Pump(() => AppSettings.GetSetting<GeoCoordinate>("RecentCacheLocation") != null);

            // After the cache location is saved the explore URL points at an empty reply: the same
            // spot still loads from the cache, while a spot about 470 m away has to reach the
            // server and fails.
            AppSettings.SaveSetting("Places_baseUrlForExplore", Phone.Server + "nothing?");
            Assert.Equal(ARErrors.OK, this.Load(Categories.All));
            Assert.Equal(ARErrors.NetworkFailure, this.Load(Categories.All, new GeoCoordinate(52.52, 13.39)));
        }

        [Fact]
        public void ErrorsForABadReplyNoNetworkAndAnUnknownLocation()
        {
            Phone.Launch();
            bool told = false;
            App.POIFetcher.NetworkNotAvailable += () => told = true;
            DeviceNetworkInformation.IsNetworkAvailable = false;
            // With no network the fetch never starts: Load returns null and the fetcher raises
            // NetworkNotAvailable instead.
            Assert.Null(this.Load(Categories.Shopping));
            Assert.True(told);
            DeviceNetworkInformation.IsNetworkAvailable = true;

            Assert.Null(this.Load(Categories.Shopping, GeoCoordinate.Unknown));
            AppSettings.SaveSetting("Places_baseUrlForExplore", Phone.Server + "revgeocode?lat=52.5&long=13.4&");
            Assert.Equal(ARErrors.Parse, this.Load(Categories.Shopping));
        }

        [Fact]
        public void BoundingBoxReachesTheDistanceEachWay()
        {
            // The distance argument is in kilometres: 200 gives corners about 200 000 m from the
            // sample, north–south and east–west.
            GeoCoordinate[] box = Utility.GetBoundingBox(Sample, 200);
            Assert.InRange(Sample.GetDistanceTo(new GeoCoordinate(box[0].Latitude, Sample.Longitude)), 199000, 201000);
            Assert.InRange(Sample.GetDistanceTo(new GeoCoordinate(Sample.Latitude, box[1].Longitude)), 199000, 201000);
            // The latitude offsets on either side are equal to nine decimals, so the box is
            // centred on the sample's latitude.
            Assert.Equal(box[1].Latitude - Sample.Latitude, Sample.Latitude - box[0].Latitude, 9);
        }

        [Fact]
        public void SavedSearchesKeepOneEntryPerTextLatestLast()
        {
            Phone.Launch();
            SavedSearches.SaveSearch("Museum", "/Data/a.png");
            SavedSearches.SaveSearch("Bar", "/Data/b.png");
            // Saving "Museum" again moves its single entry to the end and replaces its icon with
            // c.png.
            SavedSearches.SaveSearch("Museum", "/Data/c.png");
            Assert.Equal(new[] { "Bar", "Museum" }, SavedSearches.SearchList.Select(s => s.Key));
            Assert.Equal("/Data/c.png", SavedSearches.SearchList.Last().Value);
            SavedSearches.DeleteSearch("Bar");
            Assert.Equal("Museum", SavedSearches.SearchList.Single().Key);
        }
    }
}
