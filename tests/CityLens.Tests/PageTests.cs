namespace CityLens.Tests
{
    using System;
    using System.Device.Location;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Devices.Sensors;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Net.NetworkInformation;
    using Microsoft.Phone.Shell;
    using Microsoft.Phone.Tasks;
    using Nokia.CityLens;
    using Nokia.CityLens.BL;
    using Nokia.CityLens.UI;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using TelmeVik.View;
    using Windows.System;
    using Xunit;
    using AppSettings = CityLensLiveTilesAgent.AppSettings;

    /// <summary>The pages as a user drives them: launched at the hub, held upright in landscape at the sample spot.</summary>
    public class PageTests
    {
        private static PhoneApplicationFrame Frame
        {
            get { return (PhoneApplicationFrame)Application.Current.RootVisual; }
        }

        private static T Named<T>(string name)
        {
            return (T)((FrameworkElement)Frame.Content).FindName(name);
        }

        private static void Tap(UIElement element)
        {
            element.RaiseTap(new Point());
            Phone.Pump(() => true);
        }

        private static void Back()
        {
            Frame.PressBackKey();
            Phone.Pump(() => true);
        }

        private static void Hub(string uri = "/UI/Category.xaml")
        {
            Phone.Launch();
            App.LastSelectedCategory = Categories.None;
            ARSettings.DefaultInstance.JVBaseUrlIndex = Phone.Server + "buildings/index{0}";
            ARSettings.DefaultInstance.JVBaseUrlPackageNew = Phone.Server + "buildings/package{0}";
            GeoCoordinateWatcher.ReportPosition(52.5171, 13.385, 10);
            Motion.Report(90, 0, 0);
            Compass.Report(0, 5);
            Frame.Navigate(new Uri(uri, UriKind.Relative));
            Phone.Pump(() => true);
        }

        /// <summary>Taps the category on the hub; the places listed once loaded (or a message box shown).</summary>
        private static ARItem[] Choose(string category)
        {
            int boxes = MessageBox.Shown.Count;
            Tap(Named<Button>("Category" + category + "Button"));
            ListBox list = (ListBox)Named<ListView>("listView").FindName("itemList");
            Phone.Pump(() => list.Items.Count > 0 || MessageBox.Shown.Count > boxes);
            return list.Items.Cast<ARItem>().ToArray();
        }

        /// <summary>Goes back to the hub and lets the work that the pages started finish.</summary>
        private static void Leave()
        {
            while (!(Frame.Content is Nokia.CityLens.UI.Category))
            {
                Back();
            }

            Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(1));
        }

        private static void AppBar(string text)
        {
            ApplicationBar bar = ((PhoneApplicationPage)Frame.Content).ApplicationBar;
            bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()).First(i => i.Text == text).RaiseClick();
            Phone.Pump(() => true);
        }

        [Fact]
        public void ChoosingACategoryListsItsPlacesAndSettingsChangeTheirUnit()
        {
            Hub();
            ARItem[] places = Choose("Food");
            Assert.Equal("Eat & drink", Named<ListView>("listView").ListTitle);
            Assert.Contains(places, p => p.Title == "Café Linden" && (p.DistanceText.EndsWith(" m") || p.DistanceText.EndsWith(" km")));

            Back();
            AppBar("settings");
            Tap(Named<ListPicker>("DistancePicker").Items.Cast<ListPickerItem>().Last());
            Back();
            places = Choose("Food");
            Assert.All(places, p => Assert.True(p.DistanceText.EndsWith(" yd") || p.DistanceText.EndsWith(" mi")));
            AREngine.DefaultInstance.DistanceUnit = ARDistanceUnit.Metric;
            Leave();
        }
    }
}
