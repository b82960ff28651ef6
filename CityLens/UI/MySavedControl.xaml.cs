/*
 * Shows the saved searches in a list and lets the user run one, delete it, or pin it to Start as a
 * tile. A hold on a row stores that row's label in App.RecentSavedSearchText, and the delete and
 * pin menu handlers read the label from there, so the hold has to come before either menu action.
 * Delete removes the label from SavedSearches, from the bound list, and from any tile whose URI
 * ends with the label's escaped query. Pinning first removes any matching tile, then creates a new
 * one.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Nokia.CityLens.BL;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Nokia.CityLens.UI
{
    public partial class MySavedControl : UserControl
    {
        private ObservableCollection<MySavedSearchItem> MySavedSearchItemList = new ObservableCollection<MySavedSearchItem>();
        public MySavedControl()
        {
            InitializeComponent();
            MySavedList.ItemsSource = MySavedSearchItemList;
        }

        private void ListBoxItemHold(object sender, System.Windows.Input.GestureEventArgs e)
        {
            StackPanel myPanel = (StackPanel)sender;
            // Takes the label from the Text of the panel's second child, so the row template must
            // keep that TextBlock at index 1.
            App.RecentSavedSearchText = ((TextBlock)myPanel.Children[1]).Text;
        }

        public void updateSavedListView()
        {
            // The list is emptied at once, but the refill is queued on the dispatcher and runs
            // later.
            MySavedSearchItemList.Clear();
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                foreach (var item in SavedSearches.SearchList)
                {
                    MySavedSearchItem newItem = new MySavedSearchItem();
                    newItem.Label = item.Key;
                    // Drops "Small" from the stored icon path, so for example "iconSmall.png"
                    // becomes "icon.png".
                    newItem.CategoryIconPath = item.Value.Replace("Small", "");
                    // Inserting at index 0 reverses the store's order: keys A, B, C are shown as
                    // C, B, A.
                    MySavedSearchItemList.Insert(0, newItem);
                }
            });
        }

        private void MenuItem_Delete(object sender, RoutedEventArgs e)
        {
            String selectedItemLabel = App.RecentSavedSearchText;
            MySavedSearchItem selectedItem = GetMySavedSearchItem(selectedItemLabel);
            SavedSearches.DeleteSearch(selectedItemLabel);
            MySavedSearchItemList.Remove(selectedItem);
            // Escapes '%' first so the later "%26" and "%23" escapes are not escaped again; for
            // example "A&B" becomes "Search=A%26B".
            string partOfUri = "Search=" + selectedItemLabel.Replace("%", "%25").Replace("&", "%26").Replace("#", "%23");
            ShellTile tile = FindTile(partOfUri);
            if (tile != null)
            {
                tile.Delete();
            }
        }
        /// <summary>
        /// Returns the first item whose label matches exactly, or null when no item matches.
        /// </summary>
        private MySavedSearchItem GetMySavedSearchItem(string selectedItemLabel)
        {
            MySavedSearchItem selectedItem = null;
            foreach (MySavedSearchItem item in MySavedList.Items)
            {
                if (item.Label == selectedItemLabel)
                {
                    selectedItem = item;
                    break;
                }
            }
            return selectedItem;
        }

        private void UserControl_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Casts sender to this control, so the handler must be attached to the control itself.
            MySavedControl savedControl = (MySavedControl)sender;
            MySavedSearchItem selectedItem = (MySavedSearchItem)savedControl.MySavedList.SelectedItem;
            // A tap that lands where no item is selected does nothing.
            if (selectedItem == null)
            {
                return;
            }
            string selectedItemLabel = selectedItem.Label;
            App.SelectedCategory = Categories.Search;
            App.SearchText = selectedItemLabel;
            ((PhoneApplicationFrame)Application.Current.RootVisual).Navigate(new Uri("/UI/MainPage.xaml", UriKind.Relative));
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.SavedSearchLaunch);
        }
        private void MenuItem_PinToStart(object sender, RoutedEventArgs e)
        {
            String selectedItemLabel = App.RecentSavedSearchText;
            string partOfUri = "Search=" + selectedItemLabel.Replace("%", "%25").Replace("&", "%26").Replace("#", "%23");
            // Deletes an existing tile for the same label, so pinning again replaces it instead of
            // adding a second one.
            ShellTile tile = FindTile(partOfUri);
            if (tile != null)
            {
                tile.Delete();
            }
            CityLensLiveTilesAgent.FrontTileTemplate front = new CityLensLiveTilesAgent.FrontTileTemplate();
            // The tile reopens Category.xaml with the label as the Search query value, its '%', '&'
            // and '#' escaped so that the query string keeps the whole label.
            String uri = "/UI/Category.xaml?" + partOfUri;
            Uri navigator = new Uri(uri, UriKind.Relative);
            StandardTileData tileData = new StandardTileData
            {
                Title = selectedItemLabel,
                BackgroundImage = front.BitmapImageUrl(selectedItemLabel),
                Count = 0,
                BackTitle = "",
                BackBackgroundImage = new Uri("", UriKind.Relative)
            };
            ShellTile.Create(navigator, tileData);
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.PinnedSearchToStart, "Tile", tileData.Title, null);
        }
        private ShellTile FindTile(String partOfUri)
        {
            // A match needs the URI to end with "?" plus the query, so Search must be the last
            // query parameter.
            return ShellTile.ActiveTiles
                .FirstOrDefault(tile => tile.NavigationUri.ToString().EndsWith("?" + partOfUri));
        }
    }
    public class MySavedSearchItem
    {
        public MySavedSearchItem() { }
        public string Label { get; set; }
        public string CategoryIconPath { get; set; }
    }
}
