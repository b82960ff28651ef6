/*
 * Fills the back face of a live tile with the search text and up to three nearby places from a
 * POIItem list. Each place's icon path is pointed at its live-tile copy, and the finished control
 * is rendered through Utilities.Control2JpegUri.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CityLens.I18N;

namespace CityLensLiveTilesAgent {
  public partial class BackTileTemplate : UserControl {

    private IsolatedStorageFile  myIsolatedStorage;

    public BackTileTemplate() {
      InitializeComponent();
    }
    public BackTileTemplate (string searchStr, Collection<POIItem> list)  {
      InitializeComponent();
      myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();

      nearbyLabel.Text = StringResources.wp_CLBA_TileMessageNearby;
      searchString.Text = searchStr;
        // The first item is read without a count check, so the list must hold at least one entry
        // or this line throws.
        poi1Image.Source = new BitmapImage(new Uri(tileIcon(list[0].Icon), UriKind.Relative));
        poi1Title.Text = list[0].Title;
        poi1Distance.Text = list[0].DistanceText;

      // Items past the third are ignored, and with one or two items the unused slots are left as
      // InitializeComponent set them.
      if (list.Count > 1) {
          poi2Image.Source = new BitmapImage(new Uri(tileIcon(list[1].Icon), UriKind.Relative));
          poi2Title.Text = list[1].Title;
          poi2Distance.Text = list[1].DistanceText;

        if (list.Count > 2) {
            poi3Image.Source = new BitmapImage(new Uri(tileIcon(list[2].Icon), UriKind.Relative));
            poi3Title.Text = list[2].Title;
            poi3Distance.Text = list[2].DistanceText;
        }
      }
    }
    public Uri BitmapImageUrl(string searchStr) {
      return Utilities.Control2JpegUri(this, searchStr, Utilities.TileType.Back);
    }
    /// <summary>
    /// Every "Data" in the path is replaced, so "/Data/PoiCategoryFoodSmall.png" becomes
    /// "/Data/LiveTilesImages/PoiCategoryFoodSmall.png".
    /// </summary>
    private string tileIcon(string iconPath) {
        return iconPath.Replace("Data", "Data/LiveTilesImages");
    }
  }
}
