/*
 * Drives the shared AR engine with fake GPS, compass and motion readings and with places from the
 * local server. The engine is a process-wide singleton started once by the static constructor, so
 * its state carries between tests and each test reports its own fix first. Readings reach the
 * engine through the UI queue, so each report is followed by a Dispatcher.Run before asserting.
 */
namespace CityLens.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using Microsoft.Devices.Sensors;
    using Microsoft.Phone.Controls;
    using Stubs;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using Xunit;

    /// <summary>The AR engine: fixes, sensor readings and places in; distances, bearings, occlusion and events out.</summary>
    public class EngineTests
    {
        /// <summary>The replacement server, started once; the engine's settings point at it.</summary>
        private static readonly string Server;

        /// <summary>
        /// Points the reverse-geocoding and building index and package URLs at the local server
        /// before Start, so the engine's requests for these go there.
        /// </summary>
        static EngineTests()
        {
            Server = new PlacesServer(Path.Combine(AppContext.BaseDirectory, "sample.json")).Start(0);
            ARSettings.DefaultInstance.ReverseGeoServiceUrl = Server + "revgeocode?";
            ARSettings.DefaultInstance.JVBaseUrlIndex = Server + "buildings/index{0}";
            ARSettings.DefaultInstance.JVBaseUrlPackageNew = Server + "buildings/package{0}";
            AREngine.DefaultInstance.Start();
        }

        /// <summary>Runs the UI thread until the condition holds (at most 20 s).</summary>
        private static void Pump(Func<bool> done)
        {
            // Unlike Phone.Pump this checks first, so a condition that already holds runs no pass.
            for (int i = 0; i < 400 && !done(); i++)
            {
                Deployment.Current.Dispatcher.Run(TimeSpan.FromMilliseconds(50));
            }
        }

        private static void Fix(double latitude, double longitude)
        {
            // Accuracy 10; the Run with zero time delivers the fix, queued to the UI thread,
            // before the method returns.
            GeoCoordinateWatcher.ReportPosition(latitude, longitude, 10);
            Deployment.Current.Dispatcher.Run(TimeSpan.Zero);
        }

        [Fact]
        public void FixAndPlacesFromTheServerGiveDistancesBearingsAndOcclusion()
        {
            IAREngine engine = AREngine.DefaultInstance;
            Collection<ARItem> updated = null;
            engine.ARItemsUpdated += (items, directives) => updated = items;
            Fix(52.51710, 13.38500);
            // A compass reading of 90; the hotel's Bearing near 90 below is its azimuth of about
            // 180 less this heading.
            Compass.Report(90, 5);
            NokiaPOIFetcher fetcher = new NokiaPOIFetcher { NokiaPOIServer = new Uri(Server).Authority };
            ARItemsReceivedHandler received = engine.SetItemList;
            fetcher.ARItemsReceivedEvent += received;
            fetcher.Start();
            Func<ARItem> hotel = () => updated == null ? null : updated.FirstOrDefault(i => i.Id == "p08");
            // Waits for the occlusion pass as well, which needs the building data the engine
            // downloads.
            Pump(() => hotel() != null && hotel().IsOccluded);
            fetcher.ARItemsReceivedEvent -= received;

            // The hotel lies 0.00095 degrees of latitude south of the fix at the same longitude,
            // about 0.00095 × 111 200 m ≈ 105.6 m, hence the 104 to 108 range and an azimuth near
            // 180.
            Assert.InRange(hotel().Distance, 104, 108);
            Assert.InRange(hotel().Azimuth, 179, 181);
            Assert.InRange(hotel().Bearing, 89, 91);
            Assert.True(hotel().IsOccluded);
            Assert.False(updated.First(i => i.Id == "p02").IsOccluded);
            Assert.InRange(updated.First(i => i.Id == "p02").Azimuth, 84.8, 85.8);
            Assert.True(engine.BuildingDataAvailable && engine.CenterTileAvailable && engine.NonOccludedPOIsAvailabile);
        }

        [Fact]
        public void LocationCallbacksRunOnEveryFixOrAfterTheirDistanceUntilUnregistered()
        {
            IAREngine engine = AREngine.DefaultInstance;
            Fix(52.51710, 13.38500);
            List<GeoCoordinate> every = new List<GeoCoordinate>(), far = new List<GeoCoordinate>();
            NewLocation onEvery = l => every.Add(l);
            // A distance of 0 asks for every fix; the Single assert shows the callback already ran
            // once with the current fix when it was registered.
            engine.NotifyLocationChange(onEvery, 0, true);
            engine.NotifyLocationChange(l => far.Add(l), 100, ARDistanceUnit.Metric, false);
            Assert.Single(every);

            Fix(52.51750, 13.38500);
            Assert.Equal(2, every.Count);
            Assert.Empty(far);
            // This fix is only about 67 m past the last one but about 111 m from where the far
            // callback started, so its distance is counted from that point, not from the previous
            // fix.
            Fix(52.51810, 13.38500);
            Assert.Single(far);

            // A distance of -1 unregisters onEvery, which is why the same delegate instance was
            // kept in a variable.
            engine.NotifyLocationChange(onEvery, -1, true);
            Fix(52.51710, 13.38500);
            Assert.Equal(3, every.Count);
            // Back at the start, 111 m from where far last fired, so far fires again while onEvery
            // stays at 3.
            Assert.Equal(2, far.Count);
        }

        [Fact]
        public void SensorReadingsSetOrientationHeadingAndCalibrationUnlessMotionIsIgnored()
        {
            IAREngine engine = AREngine.DefaultInstance;
            List<CalibrationState> changes = new List<CalibrationState>();
            AREngine.DefaultInstanceInternal.CompassCalibrationChange += changes.Add;
            Func<float, float, PageOrientation> orientation = (pitch, roll) =>
            {
                Motion.Report(pitch, roll, 0);
                Deployment.Current.Dispatcher.Run(TimeSpan.Zero);
                return engine.DeviceOrientation;
            };

            // Pitch 5 counts as lying flat. At pitch 80 the roll picks the orientation: 10 gives
            // landscape left, 90 portrait up, -90 portrait down, 180 landscape right.
            Assert.Equal(PageOrientation.None, orientation(5, 0));
            Assert.Equal(PageOrientation.LandscapeLeft, orientation(80, 10));
            Assert.Equal(PageOrientation.PortraitUp, orientation(80, 90));
            Assert.Equal(PageOrientation.PortraitDown, orientation(80, -90));
            Assert.Equal(PageOrientation.LandscapeRight, orientation(80, 180));
            Assert.Equal(80, engine.Pitch, 3);

            // With the packaged thresholds of 20 and 30, 40 is uncalibrated and 25 partially
            // calibrated. The second 25 changes nothing and raises no event, and 5 is calibrated,
            // giving exactly three changes.
            foreach (double accuracy in new[] { 40, 25, 25, 5 })
            {
                Compass.Report(accuracy, accuracy);
            }

            Deployment.Current.Dispatcher.Run(TimeSpan.Zero);
            Assert.Equal(new[] { CalibrationState.Uncalibrated, CalibrationState.PartiallyCalibrated, CalibrationState.Calibrated }, changes);
            Assert.Equal(5, engine.CurrentHeading);

            // While motion is ignored, both the compass reading of 300 and the flat motion reading
            // are dropped, so orientation, heading and calibration keep their earlier values.
            engine.IgnoreMotion = true;
            Compass.Report(300, 50);
            Assert.Equal(PageOrientation.LandscapeRight, orientation(0, 0));
            engine.IgnoreMotion = false;
            Assert.Equal(5, engine.CurrentHeading);
            Assert.Equal(CalibrationState.Calibrated, AREngine.DefaultInstanceInternal.CompassCalibrated);
        }

        [Fact]
        public void RefreshResetsOcclusionAndSkipsTheBuildingsWhenTheQueryAvoidsOcclusion()
        {
            IAREngine engine = AREngine.DefaultInstance;
            Fix(52.51710, 13.38500);
            POIItem hotel = new POIItem("Hotel", "p08", new GeoCoordinate(52.51615, 13.385)) { IsOccluded = true };
            Collection<ARItem> updated = null;
            // Keeps only updates containing this hotel, since the shared engine may publish other
            // lists in the meantime.
            engine.ARItemsUpdated += (items, directives) => updated = items.Contains(hotel) ? items : updated;
            engine.SetItemList(new Collection<ARItem> { hotel }, new Dictionary<string, object> { { "AvoidOcclusion", true } });
            Assert.False(hotel.IsOccluded);
            Assert.True(engine.NonOccludedPOIsAvailabile);
            Pump(() => updated != null);
            // The same 105.6 m as the hotel in the first test, within a 2 m tolerance.
            Assert.Equal(106, engine.DistanceNearest, 2.0);
        }

        [Fact]
        public void DebugSettingsTurnTheOcclusionPassOffAndDropPlacesBeyondTheDiscardLimit()
        {
            IAREngine engine = AREngine.DefaultInstance;
            IARSettings settings = ARSettings.DefaultInstance;
            Fix(52.51710, 13.38500);
            POIItem cathedral = new POIItem("St.-Hedwigs-Kathedrale", "p23", new GeoCoordinate(52.5157, 13.3942));
            POIItem far = new POIItem("Lübben", "far", new GeoCoordinate(51.94, 13.89));
            engine.SetItemList(new Collection<ARItem> { cathedral });
            // Refresh is called on each pass to rerun occlusion until it marks the cathedral
            // hidden.
            Pump(() => { engine.Refresh(); return cathedral.IsOccluded; });
            Assert.True(cathedral.IsOccluded);
            try
            {
                settings.OcclusionExecuteOcclusionFunctionality = false;
                settings.DeleteFurthestPOIs = true;
                // Lübben is about 73 km from the fix, past the discard limit, so only the
                // cathedral stays in ARItems and it loses the occluded mark set above.
                engine.SetItemList(new Collection<ARItem> { cathedral, far });

                Assert.False(cathedral.IsOccluded);
                Assert.Equal(new ARItem[] { cathedral }, engine.ARItems);
            }
            finally
            {
                // Restores the shared settings even when an assert fails, since later tests rely
                // on occlusion running.
                settings.OcclusionExecuteOcclusionFunctionality = true;
                settings.DeleteFurthestPOIs = false;
            }
        }

        [Fact]
        public void PlacesParserAppliesTheIconAndGroupingDirectives()
        {
            string json = "{\"results\":{\"items\":[{\"position\":[52.5,13.4],\"distance\":7,\"title\":\"A\",\"id\":\"a\",\"category\":{\"id\":\"hotel\"}}]}}";
            Func<Dictionary<string, object>, POIItem> parse = d => (POIItem)new ItemListParserJSON().ParseText(new MemoryStream(Encoding.UTF8.GetBytes(json)), d)[0];
            ARSimpleIconHolder holder = new ARSimpleIconHolder();
            holder.SetIcon("hotel", "/hotel.png");

            // The holder maps the item's category id hotel to the icon; the directive key is
            // spelled as the parser looks it up.
            Assert.Equal("/hotel.png", parse(new Dictionary<string, object> { { "CategoyIconHolder", holder } }).Icon);
            POIItem item = parse(new Dictionary<string, object> { { "CategoryIconPath", "/all.png" }, { "AvoidGrouping", true } });
            Assert.Equal("/all.png", item.Icon);
            Assert.True(item.AvoidGrouping);
            Assert.Equal(7, item.Distance);
        }

        [Fact]
        public void TileSystemMapsPositionsToQuadKeysTilesDistancesAndUrls()
        {
            int x, y, level;
            // Each quadkey digit d adds bit d&1 to x and bit d&2 to y: the digits 2, 1, 3 give x
            // bits 0,1,1 = 3 and y bits 1,0,1 = 5, at level 3.
            BingMapsTileSystem.QuadKeyToTileXY("213", out x, out y, out level);
            Assert.Equal(new[] { 3, 5, 3 }, new[] { x, y, level });
            Assert.Equal("213", BingMapsTileSystem.TileXYToQuadKey(3, 5, 3));
            // At level 1 the point 0,0 sits on the corner shared by all four tiles and falls in
            // the lower-right tile, digit 3.
            Assert.Equal("3", BingMapsTileSystem.LatLongToQuadKey(0, 0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => BingMapsTileSystem.QuadKeyToTileXY("4", out x, out y, out level));
            // Tiles 000 and 213 are at x,y 0,0 and 3,5, so their squared distance is 3² + 5² = 34.
            Assert.Equal(34, BingMapsBuildingResourceLocator.getSquareDistByCellId(new TileId("000"), new TileId("213")));
            TileId none = null;
            Assert.True(none == null);
            // The quadkey's digits become path segments after the index template set in the static
            // constructor.
            Assert.Equal(Server + "buildings/index/1/2/0", BingMapsTileSystem.getBuildingIndexURL("120"));
        }

        [Fact]
        public void SettingsComeFromThePackagedFile()
        {
            IARSettings settings = ARSettings.DefaultInstance;
            Assert.Equal(20, settings.CompassCalibrationThreshold);
            Assert.Equal(30, settings.CompassPartialCalibrationThreshold);
            Assert.Equal(45, settings.TransitionPitchAngleEnd);
            // The places URL is not replaced by the static constructor, so it keeps the packaged
            // value.
            Assert.Equal("http://127.0.0.1:8090/places/v1/discover/explore?tf=plain&of=json&vi=&dv=&re=&ds=&to=", settings.PlacesBaseUrl);
        }
    }
}
