/*
 * Tests the live-tile agent end to end. A search tile is pinned, a GPS fix is reported and the
 * agent named in the app manifest runs once. The agent draws the place count on the tile's front
 * and the nearest places on its back. Other tests cover the agent's timeout, the China check, its
 * JSON parser's filtering and distance texts.
 */
namespace CityLens.Tests
{
    using System;
    using System.Device.Location;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media.Imaging;
    using CityLensLiveTilesAgent;
    using Microsoft.Phone.Scheduler;
    using Microsoft.Phone.Shell;
    using Xunit;

    /// <summary>The live-tile agent: a pinned search tile refreshed from the places server, and its rules.</summary>
    public class LiveTileTests
    {
        /// <summary>Pins a search tile as MySavedControl's Pin to Start does, then runs the agent that the app's manifest names once.</summary>
        private static bool PinAndRunAgent(string search)
        {
            // The tile's URI ends with the search text, which is how the test finds the tile
            // again.
            ShellTile.Create(new Uri("/UI/Category.xaml?Search=" + search, UriKind.Relative), new StandardTileData { Title = search });
            GeoCoordinateWatcher.ReportPosition(52.51710, 13.38500, 10);
            using (Stream manifest = Application.GetResourceStream(new Uri("/CityLens;component/WMAppManifest.xml", UriKind.Relative)).Stream)
            {
                return ScheduledTaskAgent.RunOnce(manifest);
            }
        }

        [Fact]
        public void AgentShowsTheCountAndTheThreeNearestPlacesOnAPinnedSearchTile()
        {
            Phone.Launch();

            Assert.True(PinAndRunAgent("Linden"));
            StandardTileData tile = ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString.EndsWith("Linden")).Data;
            // The front shows the label and the number of places found; the back lists the three
            // nearest with their distances, nearest first.
            Assert.Equal(new[] { "Nearby Places", "7" }, WriteableBitmap.TextsOf(tile.BackgroundImage));
            Assert.Equal(new[] { "Nearby", "Linden", "Café Linden", "21 m", "Linden Brauhaus", "92 m", "Modehaus Linden", "95 m" }, WriteableBitmap.TextsOf(tile.BackBackgroundImage));
        }

        [Fact]
        public void AgentCompletesBeforeItsTimeoutWhenARequestFails()
        {
            Phone.Launch();
            // A path the server does not serve, so every places request fails.
            AppSettings.SaveSetting("Places_baseUrlForSearch", Phone.Server + "nothing?");
            DateTime start = DateTime.UtcNow;

            Assert.True(PinAndRunAgent("Zoo"));
            // The agent must finish well inside 10 s rather than hang on the failed request.
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void ChinaIsItsBoxesLessTheExcludedBoxesAndHongKong()
        {
            // A point in mainland China is inside, the Hong Kong point is excluded, and the third
            // point is not counted as China either.
            Assert.True(ChinaCoordinatesChecker.IsInChina(new GeoCoordinate(22.5431, 114.0579)));
            Assert.False(ChinaCoordinatesChecker.IsInChina(new GeoCoordinate(22.3193, 114.1694)));
            Assert.False(ChinaCoordinatesChecker.IsInChina(new GeoCoordinate(25.0330, 121.5654)));
        }

        [Fact]
        public void ParserDropsDuplicatesAndPlacesBeyond50Km()
        {
            string item = "{{\"id\":\"{0}\",\"title\":\"{1}\",\"position\":[{2},13.385],\"distance\":{3},\"category\":{{\"id\":\"shop\"}}}}";
            string json = "{\"results\":{\"items\":[" + string.Join(",",
                string.Format(item, "a", "Cafe", "52.5171", 100),
                string.Format(item, "A", "Other", "52.6", 9000),
                string.Format(item, "b", "CAFE", "52.5175", 120),
                string.Format(item, "c", "Cafe", "52.5271", 1200),
                string.Format(item, "d", "Far", "53.0", 50001)) + "]}}";

            // a is kept. A repeats its id in other letter case, and b repeats its title about 45 m
            // away, so both go. c shares the title but lies about 1.1 km off and stays. d at 50001
            // m is past 50 km.
            Assert.Equal(new[] { "a", "c" }, new ItemListParserJSON().ParseText(json).Select(p => p.Id));

            // with location off, each place keeps the server's distance
            GeoCoordinateWatcher.SwitchService(false);
            int[] distances = new ItemListParserJSON().ParseText(json).Select(p => p.Distance).ToArray();
            GeoCoordinateWatcher.SwitchService(true);
            // The server's 100 and 1200 come through unchanged.
            Assert.Equal(new[] { 100, 1200 }, distances);
        }

        [Fact]
        public void DistanceTextsInMetricAndImperialUnits()
        {
            // Invariant culture fixes the decimal point that the expected texts depend on.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Func<DistanceUnit, int, string> text = (unit, metres) => new POIItem("t", "i", null) { DistanceUnit = unit, Distance = metres }.DistanceText;

            // 850 stays in metres, 1500 shows as 1.50 km with two decimals, and 150000 as whole
            // kilometres.
            Assert.Equal(new[] { "850 m", "1.50 km", "150 km" }, new[] { 850, 1500, 150000 }.Select(d => text(DistanceUnit.Meters, d)));
            // Feet selects yards and miles: 500 m ≈ 546.8 yd rounds to 547, 1500 m ≈ 0.932 mi
            // shows as 0.93, and 150000 m ≈ 93.2 mi shows as 93.
            Assert.Equal(new[] { "547 yd", "0.93 mi", "93 mi" }, new[] { 500, 1500, 150000 }.Select(d => text(DistanceUnit.Feet, d)));
        }
    }
}
