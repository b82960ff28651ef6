/*
 * Renders a compact details card for one point of interest and routes its buttons to the full
 * details page, sharing, turn-by-turn directions and favorites. SetItem must be called before
 * ShowMe, DisplayFavIcon or any button tap, since they all read selectedItem. Favorites support is
 * decided once from the "Favorites_enabled" setting in the constructor, which also decides whether
 * fav is assigned. The selected item is also published through App.SelectedARItem for the rest of
 * the app.
 */
using CityLens.I18N;
using TelmeVik.Engine;
using Nokia.CityLens.BL;
using TelmeVik.Model;
using NokiaRegistryUtils;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Windows.System;
using Microsoft.Phone.Shell;

namespace Nokia.CityLens.UI
{
    public partial class QuickPDCView : UserControl
    {
        /// <summary>
        /// Set by SetItem. It is null until then, so the tap handlers and DisplayFavIcon depend on
        /// SetItem having run first.
        /// </summary>
        private POIItem selectedItem;
        /// <summary>
        /// Only assigned when favorites were enabled at construction. FavoriteBtn_Tap does nothing
        /// while it is null.
        /// </summary>
        private Favorites fav;
        /// <summary>
        /// Remembers the last value passed to SetFavouriteVisibilty, so SetItem does not re-show a
        /// favorites control that a caller has hidden.
        /// </summary>
        private bool isFavVisible;

        private bool IsShareEnabled
        {
            get
            {
                // Sharing is always allowed outside China firmware. On China firmware it is
                // allowed only for an item whose Id is longer than 20 characters. The same length
                // test picks the Id route in MoreInfoBtn_Tap.
                return !Registry.IsChinaFirmware() || ((this.selectedItem != null) && (this.selectedItem.Id.Length > 20));
            }
        }

        public QuickPDCView()
        {
            InitializeComponent();
            if (AppSettings.GetSetting<bool>("Favorites_enabled"))
            {
                this.fav = App.Favorite;
                this.SetFavouriteVisibilty(true);
            }
            else
            {
                this.SetFavouriteVisibilty(false);
            }
        }

        public void SetFavouriteVisibilty(bool IsVisible)
        {
            if (IsVisible)
            {
                this.favControl.Visibility = Visibility.Visible;
            }
            else
            {
                this.favControl.Visibility = Visibility.Collapsed;
            }

            this.isFavVisible = IsVisible;
        }

        private void SetShareVisibility(bool isVisible)
        {
            // The share button stays in the layout but is dimmed to 40% opacity and stops
            // receiving taps, instead of being collapsed.
            shareButton.IsHitTestVisible = isVisible;
            shareButton.Opacity = isVisible ? 1 : 0.4;
        }

        internal void SetItem(POIItem item)
        {
            selectedItem = item;
            title.Text = item.Title;
            if (item.Address != null)
            {
                // Newlines in multi-line addresses become spaces, so the address fits one line of
                // the card. A null address clears the previous item's text.
                address.Text = item.Address.Replace("\n", " ");
            }
            else
            {
                address.Text = "";
            }

            // Swaps the small icon for the large one by name.
            string iconString = item.Icon.Replace("Small.png", "Large.png");
            // RelativeOrAbsolute lets the same code load packaged relative icon paths and absolute
            // URIs.
            icon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconString, UriKind.RelativeOrAbsolute));

            if (AppSettings.GetSetting<bool>("Favorites_enabled") && isFavVisible)
            {
                this.favControl.Visibility = Visibility.Visible;
                this.DisplayFavIcon();
            }
            App.SelectedARItem = item;
            // Re-evaluated for each item, because on China firmware whether sharing is allowed
            // depends on the length of the item's Id.
            SetShareVisibility(IsShareEnabled);
        }

        private string Star(double rating, int position)
        {
            string lightThemeStarPath = "/CityLens;component/Data/light_theme/light_theme_full_star.png";
            string darkThemeStarPath = "/CityLens;component/Data/dark_theme/dark_theme_full_star.png";
            if (rating >= position)
            {
                return lightThemeStarPath;
            }
            else
            {
                return darkThemeStarPath;
            }
        }

        private void MoreInfoBtn_Tap(object sender, GestureEventArgs e)
        {
            // An Id longer than 20 characters opens the full page by Id. Otherwise the location is
            // used, so a 10-character Id would open the page by GeoLocation.
            if (this.selectedItem.Id.Length > 20)
            {
                BL.Utility.LaunchFullPDCPage(this.selectedItem.Id);
            }
            else
            {
                BL.Utility.LaunchFullPDCPage(this.selectedItem.GeoLocation);
            }
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.QuickPDCMoreInfo);
        }

        private void ShareBtn_Tap(object sender, GestureEventArgs e)
        {
            if (IsShareEnabled)
            {
                (Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame).Navigate(new System.Uri("/UI/SharePage.xaml?pid=" + this.selectedItem.Id + "&placetitle=" + Uri.EscapeDataString(this.selectedItem.Title ?? ""), UriKind.Relative));
                HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.QuickPDCShare);
            }
        }

        private void DirectionsBtn_Tap(object sender, GestureEventArgs e)
        {
            OnDirectionsToClick(this.selectedItem.Id);
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.QuickPDCDirections);
        }

        private async void OnDirectionsToClick(string id)
        {
            // Invariant culture keeps '.' as the decimal separator, so a comma-decimal locale
            // cannot corrupt the pair. For example, latitude 60.17 and longitude 24.94 give
            // "destination.latlon=60.17,24.94&mode=smart".
            string uriToLaunch = "directions://v1.0/?destination.latlon=" + this.selectedItem.GeoLocation.Latitude.ToString(CultureInfo.InvariantCulture) + "," + this.selectedItem.GeoLocation.Longitude.ToString(CultureInfo.InvariantCulture) + "&mode=smart";
            await Launcher.LaunchUriAsync(new Uri(uriToLaunch));
        }

        private void FavoriteBtn_Tap(object sender, GestureEventArgs e)
        {
            if (fav != null)
            {
                // Acts as a toggle: membership in the app-wide favorite id map decides whether
                // this tap removes or adds the item.
                if (App.FavPlaceIds.ContainsKey(this.selectedItem.Id))
                {
                    fav.RemoveFavourite(selectedItem);
                }
                else
                {
                    fav.AddFavourite(selectedItem);
                }
            }
        }

        public void ShowMe()
        {
            this.Visibility = Visibility.Visible;
            // Refreshes the favorite icon on each show, since favorites may have changed while the
            // card was hidden.
            this.DisplayFavIcon();
        }

        public void DisplayFavIcon()
        {
            if (AppSettings.GetSetting<bool>("Favorites_enabled"))
            {
                // Shows the remove icon and text when the item is already a favorite, and the add
                // icon and text otherwise.
                if (App.FavPlaceIds.ContainsKey(this.selectedItem.Id))
                {
                    this.favButton.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Data/qpdc_fav_remove.png", UriKind.Relative));
                    this.favText.Text = StringResources.wphv_QuickPDCRemove;
                }
                else
                {
                    this.favButton.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Data/qpdc_fav_add.png", UriKind.Relative));
                    this.favText.Text = StringResources.wphv_QuickPDCAdd;
                }
            }
        }

        public void HideMe()
        {
            this.Visibility = Visibility.Collapsed;
        }
    }
}
