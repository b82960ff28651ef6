namespace TelmeVik.View
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// The map of the AR view, on a grid that tilts in (showMap) when the phone is held flat and
    /// out (hideMap) when it is raised, with a button to show the user's position.
    /// </summary>
    public partial class MapContainer
    {
        /// <summary>
        /// Initializes a new instance of the MapContainer class
        /// </summary>
        public MapContainer()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Occurs when the user taps the my-position button
        /// </summary>
        public event EventHandler<GestureEventArgs> MyPositionTap;

        private void myPosition_Tap(object sender, GestureEventArgs e)
        {
            if (this.MyPositionTap != null)
            {
                this.MyPositionTap(sender, e);
            }

            e.Handled = true;
        }
    }
}
