/*
 * Drives the app's pages the way a user would, inside the test phone host. Hub launches the app,
 * points the building servers at the test server, reports a fixed position and pose, then opens a
 * page. Each test then walks the pages through Tap, Back, AppBar and Choose, with a pump after
 * each step. Leave returns to the hub and closes the app. The distance unit, tiles and saved
 * searches all outlive a test, so tests put back whatever they change.
 */
namespace CityLens.Tests
{
    using System;
    using System.Device.Location;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Xaml;
    using CityLens.I18N;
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
        /// <summary>
        /// The root visual of the running app is the phone frame, and every helper reads the
        /// current page from it.
        /// </summary>
        private static PhoneApplicationFrame Frame
        {
            get { return (PhoneApplicationFrame)Application.Current.RootVisual; }
        }

        private static T Named<T>(string name)
        {
            // Looks the name up on the current page only, so it must be called after the
            // navigation to that page has been pumped; a name missing from the page throws at the
            // cast to a value type, or yields null for a reference type.
            return (T)((FrameworkElement)Frame.Content).FindName(name);
        }

        /// <summary>The element of the page that shows the text.</summary>
        private static UIElement Text(string text)
        {
            // A ContentControl matches only when its Content equals the string itself, so a button
            // whose content is a panel with that text never matches.
            return Find((FrameworkElement)Frame.Content, e => (e is TextBlock && ((TextBlock)e).Text == text) || (e is ContentControl && text.Equals(((ContentControl)e).Content)));
        }

        private static FrameworkElement Find(FrameworkElement root, Func<FrameworkElement, bool> match)
        {
            // Searches depth first with the root checked before its children; because Select is
            // lazy, FirstOrDefault stops at the first subtree that holds a match and later
            // siblings are never visited, and null comes back when nothing matches.
            return match(root) ? root : XamlLoader.ChildrenOf(root).Select(c => Find(c, match)).FirstOrDefault(f => f != null);
        }

        private static POIItemControl Label(string title)
        {
            // First throws when no label has that title, which happens when the place is clustered
            // or the list has not loaded yet.
            return Named<CityLens2D>("cityLens2DView").Children.OfType<POIItemControl>().First(c => c.Item.Title == title);
        }

        private static void Tap(UIElement element)
        {
            element.RaiseTap(new Point());
            // The condition holds at once, so this pump only lets the work the tap queued run
            // before the caller reads the page.
            Phone.Pump(() => true);
        }

        private static void Back()
        {
            // PressBackKey goes through the page's own back handling, so a page that cancels back
            // (the AR page closing its card) stays put.
            Frame.PressBackKey();
            Phone.Pump(() => true);
        }

        /// <summary>Launches the app at the page of the URI (the hub: the start page, or a tile's).</summary>
        private static void Hub(string uri = "/UI/Category.xaml")
        {
            Phone.Launch();
            // Clears the last category so every test starts from a hub with nothing selected,
            // whatever the previous test left.
            App.LastSelectedCategory = Categories.None;
            // The {0} placeholders are left for the app to fill, and both URLs point at the test
            // server rather than a real one.
            ARSettings.DefaultInstance.JVBaseUrlIndex = Phone.Server + "buildings/index{0}";
            ARSettings.DefaultInstance.JVBaseUrlPackageNew = Phone.Server + "buildings/package{0}";
            // Position, motion and compass are reported before navigating so the page sees a fix
            // and an upright landscape pose from its first reading; 52.5171, 13.385 at 10 m is the
            // sample spot.
            GeoCoordinateWatcher.ReportPosition(52.5171, 13.385, 10);
            Motion.Report(90, 0, 0);
            Compass.Report(0, 5);
            Frame.Navigate(new Uri(uri, UriKind.Relative));
            Phone.Pump(() => true);
        }

        /// <summary>Taps the category on the hub; the places listed once loaded (or a message box shown).</summary>
        private static ARItem[] Choose(string category)
        {
            // The message box count is taken before the tap so that a new box also ends the wait,
            // and in that case an empty array comes back instead of a timeout.
            int boxes = MessageBox.Shown.Count;
            Tap(Named<Button>("Category" + category + "Button"));
            ListBox list = (ListBox)Named<ListView>("listView").FindName("itemList");
            Phone.Pump(() => list.Items.Count > 0 || MessageBox.Shown.Count > boxes);
            return list.Items.Cast<ARItem>().ToArray();
        }

        /// <summary>Goes back to the hub and closes the app once the work that the pages started is done.</summary>
        private static void Leave()
        {
            while (!(Frame.Content is Nokia.CityLens.UI.Category))
            {
                Back();
            }

            // Gives the pages' background work a second to finish before closing, and the
            // zero-length run afterwards drains what Closing queued.
            Deployment.Current.Dispatcher.Run(TimeSpan.FromSeconds(1));
            PhoneApplicationService.Current.RaiseClosing();
            Deployment.Current.Dispatcher.Run(TimeSpan.Zero);
        }

        private static void AppBar(string text)
        {
            ApplicationBar bar = ((PhoneApplicationPage)Frame.Content).ApplicationBar;
            // Buttons are searched before menu items and the first text that matches wins; First
            // throws when the page has no item with that text.
            bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()).First(i => i.Text == text).RaiseClick();
            Phone.Pump(() => true);
        }

        /// <summary>
        /// The last entry of the distance picker is the one that turns distances into yards and
        /// miles.
        /// </summary>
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
            Tap(Named<Button>("DebugSettingsButton"));
            Assert.IsType<DebugSettingsPage>(Frame.Content);
            Back();
            // Two backs: one from the debug settings page, one from settings to the hub.
            Back();
            places = Choose("Food");
            Assert.All(places, p => Assert.True(p.DistanceText.EndsWith(" yd") || p.DistanceText.EndsWith(" mi")));
            // The unit lives on the shared engine and outlives this test, so it is set back to
            // metric for the tests that expect metres.
            AREngine.DefaultInstance.DistanceUnit = ARDistanceUnit.Metric;
            Leave();
        }

        [Fact]
        public void ASearchFromTheSearchPageIsSavedAndDeletingItRemovesOnlyItsTile()
        {
            Hub();
            // A tile for "Hotels" exists before the search so the later deletion can be checked: a
            // URI ending in "?Search=Hotel" must not be taken for this one, which ends in
            // "Hotels".
            ShellTile.Create(new Uri("/UI/Category.xaml?Search=Hotels", UriKind.Relative), new StandardTileData());
            AppBar("search");
            Back();
            AppBar("search");
            Named<TextBox>("SearchBox").Text = "Hotel";
            // Enter in the box starts the search; the wait then also needs the download to have
            // finished, since the list can fill before it does.
            Named<TextBox>("SearchBox").RaiseKeyDown(Key.Enter, 0);
            ListBox list = (ListBox)Named<ListView>("listView").FindName("itemList");
            Phone.Pump(() => list.Items.Count > 0 && !App.POIFetcher.isDownloadInProgress);
            Assert.Contains(list.Items.Cast<ARItem>(), p => p.Title == "Linden Hotel");

            // the place's details open in another app: the search text is not kept for the return
            Tap(Label("Linden Hotel"));
            Tap(Text("more"));
            PhoneApplicationService.Current.RaiseDeactivated();
            // Passing true reactivates with the app's state still in memory.
            PhoneApplicationService.Current.RaiseActivated(true);
            while (Frame.Content is MainPage)
            {
                Back();
            }

            Assert.Equal(string.Empty, Named<TextBox>("SearchBox").Text);
            ListBox saved = (ListBox)Named<MySavedControl>("mySavedControl").FindName("MySavedList");
            Phone.Pump(() => saved.Items.Count > 0);
            // Single proves the search was saved once; the row's second child holds the search
            // text.
            StackPanel row = (StackPanel)((ListBoxItem)XamlLoader.ChildrenOf(saved).Single()).Content;
            Assert.Equal("Hotel", ((TextBlock)row.Children[1]).Text);
            ContextMenu menu = (ContextMenu)row.GetValue(ContextMenuService.ContextMenuProperty);
            row.RaiseHold(new Point());
            // The first menu item pins the search as a tile, the second deletes the search; the
            // row is held again before each tap so the menu is open.
            Tap((UIElement)menu.Items[0]);
            Assert.Contains(ShellTile.ActiveTiles, t => t.NavigationUri.OriginalString == "/UI/Category.xaml?Search=Hotel");
            row.RaiseHold(new Point());
            Tap((UIElement)menu.Items[1]);
            Assert.Empty(saved.Items);
            Assert.DoesNotContain(ShellTile.ActiveTiles, t => t.NavigationUri.OriginalString.EndsWith("?Search=Hotel"));
            // Removes the tile made at the start so later tests begin with no tiles.
            ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString.EndsWith("?Search=Hotels")).Delete();
            Leave();
        }

        [Fact]
        public void ThePlaceCardAddsAFavouriteGivesDirectionsAndShares()
        {
            Hub();
            Choose("Food");
            Tap(Label("Café Linden"));
            QuickPDCView card = Named<QuickPDCView>("quickpdc");
            Assert.Equal("Café Linden", ((TextBlock)card.FindName("title")).Text);
            Tap((UIElement)card.FindName("favControl"));
            // The favourite is saved asynchronously, so the test waits for the label to switch to
            // "remove" before reading the favourites.
            Phone.Pump(() => ((TextBlock)card.FindName("favText")).Text == StringResources.wphv_QuickPDCRemove);
            Assert.True(App.FavPlaceIds.ContainsKey("p01"));
            Tap(Text("directions"));
            // The destination is the place's own position from the test server, not the user's.
            Assert.Equal("directions://v1.0/?destination.latlon=52.51695,13.3852&mode=smart", Launcher.Launched.Last().OriginalString);
            Tap(Text("share"));
            Assert.Equal("Café Linden", Named<TextBlock>("PlaceTitle").Text);
            Tap(Named<Button>("emailButton"));
            Assert.Equal(StringResources.wphv_SharePageShareMessage + " Café Linden", EmailComposeTask.Shown.Last().Body);
            Leave();
        }

        [Fact]
        public void AboutLeadsToTermsAndPrivacyThenToPrivacyAndNotices()
        {
            Hub();
            AppBar("about");
            Tap(Text("Terms and privacy"));
            Tap(Named<HyperlinkButton>("privacyLink"));
            Assert.Equal("Nearby Places privacy supplement", Named<HyperlinkButton>("privacyButton").Content);
            Back();
            Tap(Named<HyperlinkButton>("noticesLink"));
            Assert.IsType<Notices>(Frame.Content);
            Leave();
        }

        [Fact]
        public void PinnedCategoryAndPlaceTilesOpenTheirCategoryAndPlace()
        {
            Hub();
            // Holding a category button opens its context menu; the first item pins the category
            // as a tile.
            Named<Button>("CategoryFoodButton").RaiseHold(new Point());
            Tap((UIElement)Nokia.CityLens.UI.Category.ActiveContextMenu.Items[0]);
            ShellTile tile = ShellTile.ActiveTiles.Last();
            Assert.Equal("/UI/Category.xaml?pinnedCategoryBtnName=CategoryFoodButton", tile.NavigationUri.OriginalString);
            Leave();

            // Relaunches through the pinned tile's URI, which opens the AR page with Food already
            // chosen.
            Hub(tile.NavigationUri.OriginalString);
            tile.Delete();
            Assert.IsType<MainPage>(Frame.Content);
            Assert.Equal(Categories.Food, App.SelectedCategory);
            Leave();

            // A place URI is handed on to the places app instead of opening a page here.
            Hub("/UI/Category.xaml?placeId=p01");
            Assert.Equal("places://v1.0/?placeId=p01", Launcher.Launched.Last().OriginalString);
            Leave();
        }

        [Fact]
        public void BackClosesThePlaceCardThenUnfreezesThenLeavesTheARPage()
        {
            Hub();
            Choose("Food");
            Tap(Label("Café Linden"));
            // Tapping the play/pause grid freezes the camera view, so the Back steps below undo
            // the card, then the freeze, then the page itself, in that order.
            Tap(Named<Grid>("gridForPlayPauseImage"));
            Back();
            Assert.Equal(Visibility.Visible, Named<HeadingView>("headingView").Visibility);
            Assert.True(Named<ARDisplay>("arDisplay").IsFrozen);
            Back();
            Assert.False(Named<ARDisplay>("arDisplay").IsFrozen);
            Back();
            Assert.IsType<Nokia.CityLens.UI.Category>(Frame.Content);
            Leave();
        }

        [Fact]
        public void AnUprightPhoneShowsTheListAndALandscapeOneTheCamera()
        {
            Hub();
            Choose("Food");
            // Pitch 90 with a 90 roll is the phone held upright in portrait, which swaps the
            // camera for the list; 90, 0, 0 puts it back in landscape.
            Motion.Report(90, 90, 0);
            Phone.Pump(() => Named<Grid>("listGrid").Visibility == Visibility.Visible);
            Assert.Equal(Visibility.Visible, Named<Grid>("listGrid").Visibility);
            Motion.Report(90, 0, 0);
            Phone.Pump(() => Named<Grid>("listGrid").Visibility == Visibility.Collapsed);
            Assert.Equal(Visibility.Collapsed, Named<Grid>("listGrid").Visibility);
            Leave();
        }

        [Fact]
        public void ABadReplyOrNoNetworkShowsItsErrorAndGoesBack()
        {
            Hub();
            // The explore URL is pointed at the reverse-geocode reply, which the places parser
            // rejects, so the tap ends with a parse error and a return to the hub.
            AppSettings.SaveSetting("XRayVision_enabled", true);
            int before = MessageBox.Shown.Count;
            AppSettings.SaveSetting("Places_baseUrlForExplore", Phone.Server + "revgeocode?lat=52.5&long=13.4&");
            Tap(Named<Button>("CategoryShoppingButton"));
            Phone.Pump(() => Frame.Content is Nokia.CityLens.UI.Category);
            // MessageBox.Shown records each box as "title: message [OK]", and only boxes shown
            // after the count taken above are searched.
            Assert.Contains(StringResources.wpcl_ErrorMessageBoxTitle + ": " + StringResources.wpcl_ParseErrorMessage + " [OK]", MessageBox.Shown.Skip(before));
            DeviceNetworkInformation.IsNetworkAvailable = false;
            Tap(Named<Button>("CategoryShoppingButton"));
            // The network is restored straight after the tap, so only the check made during the
            // tap sees it missing.
            DeviceNetworkInformation.IsNetworkAvailable = true;
            Phone.Pump(() => Frame.Content is Nokia.CityLens.UI.Category);
            Assert.Contains(StringResources.wpcl_ErrorMessageBoxTitle + ": " + StringResources.wpcl_NetworkError + " [OK]", MessageBox.Shown.Skip(before));
            Leave();
        }
    }
}
