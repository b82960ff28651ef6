/*
 * Checks the AR views the way MainPage puts them together, with a camera display and the 2D
 * overlay in one grid. Show starts the display, reports an upright phone facing north at 52.53,
 * 13.40 and gives the shared engine a list of places. The overlay then lays out labels, clusters
 * and the map, which the tests read back. Each test stops the display again, and resets any engine
 * settings or filters it changed.
 */
namespace CityLens.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using Microsoft.Devices;
    using Microsoft.Devices.Sensors;
    using Microsoft.Phone.Maps.Controls;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using TelmeVik.View;
    using Xunit;

    /// <summary>The AR views as MainPage joins them: the camera display and the 2D overlay side by side.</summary>
    public class ViewTests
    {
        /// <summary>One camera display and one view side by side, as on MainPage (made once: a view follows the engine for good).</summary>
        private static readonly ARDisplay Display;
        /// <summary>
        /// Both are made once for the whole class and shared by every test.
        /// </summary>
        private static readonly CityLens2D View;

        static ViewTests()
        {
            // The views need an Application to exist, and only one may be created per process.
            if (Application.Current == null)
            {
                new Application();
            }

            Display = new ARDisplay();
            View = new CityLens2D();
            // Putting both in the same grid mirrors the camera grid on MainPage, which the overlay
            // relies on to sit over the display.
            Grid cameraGrid = new Grid();
            cameraGrid.Children.Add(Display);
            cameraGrid.Children.Add(View);
        }

        private static void Pump()
        {
            // Fifty milliseconds lets the sensor readings and engine updates reach the views.
            Deployment.Current.Dispatcher.Run(TimeSpan.FromMilliseconds(50));
        }

        /// <summary>A place at a distance (metres) and bearing (degrees) from the test position, 52.53, 13.40.</summary>
        private static POIItem Place(string id, double meters, double bearing)
        {
            double rad = bearing * Math.PI / 180;
            // 111 320 m is one degree of latitude, and a degree of longitude shrinks by
            // cos(52.53°) ≈ 0.6084; so 100 m due east adds 100 / 67 727 ≈ 0.001476° to the
            // longitude, and 100 m due north adds 100 / 111 320 ≈ 0.000898° to the latitude.
            return new POIItem(id, id, new GeoCoordinate(52.53 + (meters * Math.Cos(rad) / 111320), 13.40 + (meters * Math.Sin(rad) / (111320 * Math.Cos(52.53 * Math.PI / 180))))) { Icon = "/Data/icon.png" };
        }

        /// <summary>Starts the display (stopped again at the end of each test), holds the phone up facing north at the test position and gives the engine the places.</summary>
        private static CityLens2D Show(params POIItem[] places)
        {
            Display.Start();
            GeoCoordinateWatcher.ReportPosition(52.53, 13.40, 5);
            Motion.Report(90, 0, 0);
            Compass.Report(0, 5);
            // The readings are pumped before the items arrive, so the engine places them against a
            // known pose.
            Pump();
            AREngine.DefaultInstance.SetItemList(new Collection<ARItem>(places), new Dictionary<string, object> { { "AvoidOcclusion", true } });
            Pump();
            return View;
        }

        private static Dictionary<string, POIItemControl> Labels(CityLens2D view)
        {
            // Clustered places have no label of their own and are missing from this map; a
            // duplicate id would throw.
            return view.Children.OfType<POIItemControl>().ToDictionary(c => c.Item.Id);
        }

        [Fact]
        public void LabelsByBearingAndBandThenAFlatPhoneShowsTheMapAndATapSelects()
        {
            CityLens2D view = Show(Place("near", 100, 0), Place("middle", 300, 20), Place("far", 600, 340));
            var labels = Labels(view);
            Action<string, double, double> at = (id, x, y) =>
            {
                CompositeTransform t = (CompositeTransform)labels[id].RenderTransform;
                Assert.Equal(Visibility.Visible, labels[id].Visibility);
                Assert.Equal(x, t.TranslateX, 0);
                Assert.Equal(y, t.TranslateY, 0);
            };
            // Screen spots for this pose: the 100 m place straight ahead sits low at 356, while
            // the 300 m and 600 m places sit higher; a bearing of 20° moves right to 524, and 340°
            // moves left to 36.
            at("near", 280, 356);
            at("middle", 524, 170);
            at("far", 36, 68);
            Assert.Equal(State.inAR, view.CurrentState);

            object selected = null;
            view.ItemSelect += (sender, e) => selected = sender;
            labels["middle"].RaiseTap(new Point(530, 180));
            Assert.Same(labels["middle"].Item, selected);

            // Pitch 10 is the phone held flat, which switches the overlay to the map and hides
            // every label.
            Motion.Report(10, 0, 0);
            Pump();
            Assert.Equal(State.inMap, view.CurrentState);
            Map map = view.Children.OfType<MapContainer>().Single().map;
            // The markers are in layer 1 of the map; their ids are sorted because the layer's
            // order is not checked.
            Assert.Equal(new[] { "far", "middle", "near" }, map.Layers[1].Select(o => ((MapMarker)o.Content).MarkerId).OrderBy(id => id));
            Assert.All(map.Layers[1], o => Assert.Equal(1, ((MapMarker)o.Content).Opacity));
            Assert.All(labels.Values, l => Assert.Equal(Visibility.Collapsed, l.Visibility));
            Map other = new Map();
            MapManager markers = new MapManager(other);
            POIItem kept = Place("kept", 100, 0);
            markers.AddMarker(kept);
            markers.HidePoiMarkers();
            // The kept place survives the removal, and adding it again must leave one marker,
            // which ShowPoiMarkers makes opaque again.
            markers.RemoveOldMarkers(new Collection<ARItem> { kept });
            markers.AddMarker(kept);
            markers.ShowPoiMarkers();
            Assert.Equal(1, ((MapMarker)other.Layers[1].Single().Content).Opacity);

            Motion.Report(90, 0, 0);
            Pump();
            Assert.Equal(State.inAR, view.CurrentState);
            at("near", 280, 356);

            // A roll of 180 turns the display's content upside down.
            Motion.Report(90, 180, 0);
            Pump();
            Assert.Equal(180, ((RotateTransform)Display.RenderTransform).Angle);
            Display.Stop();
        }

        [Fact]
        public void OverlappingFarPlacesGroupIntoAClusterThatOpensOnTapAndClosesOnAnEmptyTap()
        {
            // Places a to d lie 590 to 596 m away within 2° of north, so their labels would
            // overlap; three of them form the cluster while b keeps a label.
            CityLens2D view = Show(Place("near", 100, 0), Place("a", 590, 1), Place("b", 592, 2), Place("c", 594, 0), Place("d", 596, 359));
            ARClusterControl cluster = view.Children.OfType<ARClusterControl>().Single();
            Assert.Equal(new[] { "a", "c", "d" }, cluster.Source.POIItems.Select(p => p.Id).OrderBy(id => id));
            Assert.Equal(new[] { "b", "near" }, Labels(view).Keys.OrderBy(id => id));
            Compass.Report(0, 5);
            Pump();
            // A fresh compass reading lays the labels out again, and b settles at x 463.
            Assert.Equal(463, ((CompositeTransform)Labels(view)["b"].RenderTransform).TranslateX, 0);

            List<POIItemControl> taps = new List<POIItemControl>();
            view.ClusterTap += (sender, control) => taps.Add(control);
            // Tapping the cluster expands it, shows labels for all its places and raises
            // ClusterTap with the label of a.
            cluster.RaiseTap(new Point(400, 80));
            Assert.True(view.IsClusterExpanded);
            Assert.Equal("a", taps.Single().Item.Id);
            Assert.Equal(new[] { "a", "c", "d" }, view.Children.OfType<POIItemControl>().Where(c => c.Visibility == Visibility.Visible).Select(c => c.Item.Id).OrderBy(id => id));

            view.RaiseTap(new Point(700, 400));
            // Closing the cluster is animated, hence the half-second wait; ClusterTap is raised
            // again with null.
            Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(0.5));
            Assert.False(view.IsClusterExpanded);
            Assert.Null(taps.Last());
            Assert.Equal(new[] { "b", "near" }, Labels(view).Keys.OrderBy(id => id));
            // With three places in the cluster the fourth icon is collapsed.
            Assert.Equal(Visibility.Collapsed, cluster.icon4.Visibility);

            // The same cluster control is reused for the new list; with b gone it holds only c and
            // d, and the third icon collapses too.
            Show(Place("near", 100, 0), Place("a", 590, 1), Place("c", 594, 0), Place("d", 596, 359));
            Assert.Equal(new[] { "c", "d" }, cluster.Source.POIItems.Select(p => p.Id).OrderBy(id => id));
            Assert.Equal(Visibility.Collapsed, cluster.icon3.Visibility);
            Display.Stop();
        }

        [Fact]
        public void OccludedLabelsHideUnlessXRayVisionIsOn()
        {
            // The flag and the filter live on shared singletons, so both are put back at the end
            // for the other tests.
            bool occlusion = ARSettings.DefaultInstance.OcclusionFeatureEnabled;
            ARSettings.DefaultInstance.OcclusionFeatureEnabled = true;
            Hide hide = new Hide();
            AREngine.DefaultInstance.ARItemFilters.Add(hide);
            CityLens2D view = Show(Place("front", 100, 0), Place("behind", 300, 20));
            Assert.Equal(Visibility.Visible, Labels(view)["front"].Visibility);
            Assert.Equal(Visibility.Collapsed, Labels(view)["behind"].Visibility);

            ARSettings.DefaultInstance.OcclusionFeatureEnabled = false;
            // The view reads the occlusion flag only when told it has changed.
            view.OcclusionFlagChanged();
            Pump();
            Assert.Equal(Visibility.Visible, Labels(view)["behind"].Visibility);
            POIItemControl label = Labels(view)["front"];
            label.ChangeVisibility(Visibility.Collapsed, true);
            // The later call wins, so the label ends visible.
            label.ChangeVisibility(Visibility.Visible, false);
            Pump();
            Assert.Equal(Visibility.Visible, label.Visibility);
            AREngine.DefaultInstance.ARItemFilters.Remove(hide);
            ARSettings.DefaultInstance.OcclusionFeatureEnabled = occlusion;
            Display.Stop();
        }

        [Fact]
        public void AnUncalibratedCompassOpensTheAlertInTheMiddleAndAPartlyCalibratedOneClosesItWithAVibration()
        {
            Display.Start();
            CalibrationAlert alert = new CalibrationAlert { Width = 400, Height = 200 };
            Popup popup = new Popup { Child = alert };
            Grid page = new Grid { Width = 800, Height = 480 };
            page.Children.Add(popup);
            List<bool> changes = new List<bool>();
            alert.CalibrationAlertChange += changes.Add;
            alert.Start();
            int vibrations = VibrateController.Default.Vibrations.Count;

            // The second value reported here is 50, which opens the alert; 25 closes it. The popup
            // is centred in the 800 × 480 page: (800 − 400) / 2 = 200 and (480 − 200) / 2 = 140.
            Compass.Report(0, 50);
            Pump();
            Assert.True(popup.IsOpen && changes.Last());
            Assert.Equal(new[] { 200.0, 140.0 }, new[] { popup.HorizontalOffset, popup.VerticalOffset });

            Compass.Report(0, 25);
            Pump();
            Assert.False(popup.IsOpen || changes.Last());
            // Closing the alert vibrates exactly once, for one second.
            Assert.Equal(TimeSpan.FromSeconds(1), VibrateController.Default.Vibrations.Skip(vibrations).Single());
            Display.Stop();
        }

        /// <summary>Marks the place "behind" as hidden by a building.</summary>
        private class Hide : IARItemFilter
        {
            public string Id
            {
                get { return "hide"; }
            }

            public bool ExecuteOnChange { get; set; }

            /// <summary>
            /// Ignores the items and always reports the id "behind" as hidden.
            /// </summary>
            public Collection<string> ApplyFilter(Collection<ARItem> items)
            {
                return new Collection<string> { "behind" };
            }
        }
    }
}
