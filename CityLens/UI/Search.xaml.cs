/*
 * Drives the search entry page. A query typed and confirmed with Enter is stored in App.SearchText
 * with the Search category, and the app then navigates to the main page. The typed text survives
 * app deactivation through savedSearchString. OnNavigatedTo restores that text and then clears it.
 * Whether the keyboard had focus is tracked across navigation, so focus can be given back when the
 * user returns. Margins are adjusted for landscape or portrait on arrival and on every orientation
 * change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Nokia.CityLens.BL;
using static Nokia.CityLens.BL.SavedSearches;
using System.Windows.Input;
using System.Windows.Threading;
using System.Device.Location;

namespace Nokia.CityLens.UI
{
    public partial class Search : PhoneApplicationPage
    {
        /// <summary>
        /// Holds the query text across deactivation. Only Current_Deactivated fills it, and
        /// OnNavigatedTo empties it after restoring it into the box.
        /// </summary>
        string savedSearchString = "";
        private bool textBoxFocus = false;
        private bool showVKB = false;

        public Search()
        {
            InitializeComponent();

            Loaded += new RoutedEventHandler(Search_Loaded);
            // Subscribes to an app-wide event per page instance, so the page keeps handling
            // deactivation while it is in the back stack; OnNavigatedFrom unsubscribes it when the
            // page is left by going back, as it is then gone.
            PhoneApplicationService.Current.Deactivated += new EventHandler<DeactivatedEventArgs>(Current_Deactivated);
        }

        void Current_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // The text is not kept when deactivation came from launching the details page. The
            // flag is reset in every case, so it only affects one deactivation.
            if (!App.PDCLaunched)
            {
                this.savedSearchString = this.SearchBox.Text;
            }
            App.PDCLaunched = false;
        }

        void Search_Loaded(object sender, RoutedEventArgs e)
        {
            // Set the focus to the query box on load if no searches are saved.
            if (SearchList.Count == 0)
            {
                SearchBox.Focus();
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Records that the keyboard was up when the page was left, so OnNavigatedTo can focus
            // the box again and bring the keyboard back.
            if (this.textBoxFocus) // This if statement allows for switching back to landscape.
            {
                showVKB = true;
            }
            if (e.NavigationMode == NavigationMode.Back)
            {
                PhoneApplicationService.Current.Deactivated -= new EventHandler<DeactivatedEventArgs>(Current_Deactivated);
            }
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            adjustSpacingPerOrientation();
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.ViewSwitch,
                "View",
                "Search",
                null); // Search view launched.
            this.SearchBox.Text = savedSearchString;
            // The flag is cleared right after use, so focus is restored only once per departure
            // with focus.
            if (showVKB)
            {
                SearchBox.Focus();
                showVKB = false;
            }
            this.savedSearchString = "";
            // Refreshes the saved-searches list on each arrival, because searches may have been
            // saved on other pages.
            this.mySavedControl.updateSavedListView();
            base.OnNavigatedTo(e);
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                App.SelectedCategory = Nokia.CityLens.BL.Categories.Search;
                App.SearchText = SearchBox.Text.Trim();
                // A query that is empty or only whitespace does not navigate. Enter is still
                // marked handled below, so the key press goes no further.
                if (App.SearchText.Length != 0)
                {
                    HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.Search,
                        "Search_String",
                        App.SearchText,
                        null);
                    this.NavigationService.Navigate(new Uri("/UI/MainPage.xaml", UriKind.Relative));
                }
                e.Handled = true;
            }
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            adjustSpacingPerOrientation();
            base.OnOrientationChanged(e);
        }

        private void adjustSpacingPerOrientation()
        {
            // All three landscape values are checked, so both landscape directions get the wider
            // right margin of 84.
            if (Orientation == PageOrientation.Landscape || Orientation == PageOrientation.LandscapeLeft ||
                Orientation == PageOrientation.LandscapeRight)
            {
                LayoutRoot.Margin = new Thickness(12, 0, 84, 0);
            }
            else
            {
                LayoutRoot.Margin = new Thickness(12, -4, 12, 0);
            }
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            textBoxFocus = true;
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            textBoxFocus = false;
        }
    }
}
