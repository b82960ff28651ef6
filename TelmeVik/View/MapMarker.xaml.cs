namespace TelmeVik.View
{
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using TelmeVik.Engine;

    /// <summary>
    /// The map pin of a place. Tapping the pin opens its info bubble (title and distance);
    /// tapping the bubble selects the place.
    /// </summary>
    public partial class MapMarker
    {
        /// <summary>
        /// Initializes a new instance of the MapMarker class
        /// </summary>
        /// <param name="itemData">The place</param>
        public MapMarker(SearchResult itemData)
        {
            this.InitializeComponent();
            this.MarkerId = itemData.Id;
            this.title.Text = itemData.Title;
            this.Distance = itemData.Distance;
            this.IsOccluded = itemData.IsOccluded;
        }

        /// <summary>
        /// Occurs when the user taps the open info bubble
        /// </summary>
        public event MapManager.MarkerTappedHandler MarkerTapped;

        /// <summary>
        /// Occurs when the user opens the info bubble
        /// </summary>
        public event MapManager.MarkerTappedHandler MarkerOpened;

        /// <summary>
        /// Gets the id of the place
        /// </summary>
        public string MarkerId { get; private set; }

        /// <summary>
        /// Gets or sets whether the place is hidden behind a building
        /// </summary>
        public bool IsOccluded { get; set; }

        /// <summary>
        /// Sets the icon of the pin
        /// </summary>
        public ImageSource IconSource
        {
            set { this.icon.Source = value; }
        }

        /// <summary>
        /// Sets the distance text of the bubble
        /// </summary>
        public string Distance
        {
            set { this.distance.Text = value; }
        }

        /// <summary>
        /// Closes the info bubble
        /// </summary>
        public void Collapse()
        {
            this.infoBubble.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the info bubble
        /// </summary>
        public void OpenInfoBubble()
        {
            this.infoBubble.Visibility = Visibility.Visible;
        }

        private void icon_Tap(object sender, GestureEventArgs e)
        {
            this.OpenInfoBubble();
            if (this.MarkerOpened != null)
            {
                this.MarkerOpened(this, this.MarkerId);
            }

            e.Handled = true;
        }

        private void infoBubble_Tap(object sender, GestureEventArgs e)
        {
            if (this.MarkerTapped != null)
            {
                this.MarkerTapped(this, this.MarkerId);
            }

            e.Handled = true;
        }
    }
}
