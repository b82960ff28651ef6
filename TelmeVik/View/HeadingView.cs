namespace TelmeVik.View
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using TelmeVik.Engine;

    /// <summary>
    /// The heading strip at the top of the AR view: the compass heading in degrees.
    /// </summary>
    public class HeadingView : Canvas
    {
        private readonly TextBlock heading = new TextBlock { Foreground = new SolidColorBrush(Colors.White), FontSize = 24 };

        /// <summary>
        /// Initializes a new instance of the HeadingView class
        /// </summary>
        public HeadingView()
        {
            this.Children.Add(this.heading);
            HeadingChangedHandler show = angle => this.heading.Text = ((int)angle).ToString(CultureInfo.InvariantCulture) + "°";
            AREngine.DefaultInstance.HeadingChanged += show;
            show(AREngine.DefaultInstance.CurrentHeading);
        }

        /// <summary>
        /// Fades the strip in again after the occlusion setting has changed, as the labels do
        /// </summary>
        public void PerformOcclusionTransition()
        {
            DoubleAnimation fade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(ARSettings.DefaultInstance.AnimationDuration) };
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(fade);
            Storyboard.SetTarget(fade, this);
            Storyboard.SetTargetProperty(fade, new PropertyPath("Opacity"));
            storyboard.Begin();
        }
    }
}
