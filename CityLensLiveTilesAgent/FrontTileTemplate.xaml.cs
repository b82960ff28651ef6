/*
 * Renders the front face of a live tile showing the localized app name and, with the count
 * constructor, a number, then turns the control into a JPEG URI through Utilities.
 */
using System;
using System.Windows.Controls;
using CityLens.I18N;

namespace CityLensLiveTilesAgent {
  public partial class FrontTileTemplate : UserControl {

    public FrontTileTemplate() {
      InitializeComponent();
      applicationName.Text = StringResources.wp_HVBA_AppName;
    }
    public FrontTileTemplate(int poiCount)
    {
        InitializeComponent();
        applicationName.Text = StringResources.wp_HVBA_AppName;
        count.Text = poiCount.ToString();
    }
    public Uri BitmapImageUrl(string searchStr)
    {
      return Utilities.Control2JpegUri(this, searchStr, Utilities.TileType.Front);
    }
  }
}
