namespace TelmeVik.View
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Device.Location;
    using TelmeVik.Model;
    using System.Windows.Threading;
    using TelmeVik.Util;

    public partial class ARClusterControl : UserControl
    {
        /// <summary>
        /// Gets or sets the POI cluster that this 3D object represents
        /// </summary>
        public ARClusterItem Source
        {
            get
            {
                return this.poiCluster;
            }

            set
            {
                this.poiCluster = value;
                // A new source always starts collapsed, with any running pop-up or pop-down
                // animation stopped before the icons are reloaded.
                this.ClusterViewEnabled = false;
                this.popupAnimation.Stop();
                this.popdownAnimation.Stop();
                this.UpdateIcons();
            }
        }

        /// <summary>
        /// Sets whether the user is viewing the cluster or the collapsed item
        /// </summary>
        public bool ClusterViewEnabled
        {
            set
            {
                // Expanded view shows only the minus sign; the collapsed view shows the plus sign
                // and the icon thumbnails.
                if (value)
                {
                    this.txtPlus.Visibility = Visibility.Collapsed;
                    this.txtMinus.Visibility = Visibility.Visible;
                    this.icon1.Visibility = Visibility.Collapsed;
                    this.icon2.Visibility = Visibility.Collapsed;
                    this.icon3.Visibility = Visibility.Collapsed;
                    this.icon4.Visibility = Visibility.Collapsed;
                    this.icon5.Visibility = Visibility.Collapsed;
                    this.icon6.Visibility = Visibility.Collapsed;
                    this.icon7.Visibility = Visibility.Collapsed;
                    this.icon8.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.txtPlus.Visibility = Visibility.Visible;
                    this.txtMinus.Visibility = Visibility.Collapsed;
                    this.icon1.Visibility = Visibility.Visible;
                    // Only the slots that UpdateIcons gave an image are shown.
                    this.icon2.Visibility = this.icon2.Source != null ? Visibility.Visible : Visibility.Collapsed;
                    this.icon3.Visibility = this.icon3.Source != null ? Visibility.Visible : Visibility.Collapsed;
                    this.icon4.Visibility = this.icon4.Source != null ? Visibility.Visible : Visibility.Collapsed;
                    this.icon5.Visibility = this.icon5.Source != null ? Visibility.Visible : Visibility.Collapsed;
                    this.icon6.Visibility = this.icon6.Source != null ? Visibility.Visible : Visibility.Collapsed;
                    this.icon7.Visibility = this.icon7.Source != null ? Visibility.Visible : Visibility.Collapsed;
                    this.icon8.Visibility = this.icon8.Source != null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the visibility of the control should be changed using the animation or instantly
        /// </summary>
        /// <param name="newVisibility">Visibility to be set</param>
        /// <param name="smoothTransition">Whether or not to use the animation</param>
        public void ChangeVisibility(Visibility newVisibility, bool smoothTransition)
        {
            // A show while a pop-down still runs stops it, so PopDownCompleted does not collapse
            // the control afterwards.
            if (newVisibility == Visibility.Visible && this.popdownAnimation.GetCurrentState() != ClockState.Stopped)
            {
                this.popdownAnimation.Stop();
            }

            // Does nothing if the visibility is already the requested value.
            if (newVisibility != this.Visibility)
            {
                if (newVisibility == Visibility.Visible)
                {
                    // Made visible before the animation starts so the scale-up from 0 can be seen.
                    this.Visibility = Visibility.Visible;

                    if (smoothTransition)
                    {
                        this.popupAnimation.Begin();
                    }
                }
                else
                {
                    if (smoothTransition)
                    {
                        // Starts only when stopped, so repeated hide requests do not restart the
                        // shrink; PopDownCompleted collapses the control afterwards.
                        if (this.popdownAnimation.GetCurrentState() == ClockState.Stopped)
                        {
                            this.popdownAnimation.Begin();
                        }
                    }
                    else
                    {
                        this.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for when the popdownAnimation has completed, effectively hiding the element from the display
        /// </summary>
        /// <param name="sender">Object that has triggered this handler</param>
        /// <param name="e">Event argument (not used)</param>
        private void PopDownCompleted(object sender, System.EventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
            // Stopping releases the animated scale back to its base value so the next show begins
            // from a known state.
            this.popdownAnimation.Stop();
        }

        /// <summary>
        /// Animates the cluster to be displayed in a new layout setup from its current
        /// positions and scaling
        /// </summary>
        /// <param name="originTransform">The originalTransformation pair to animate the item from</param>
        /// <param name="newTransform">Transformation pair to animate the item to</param>
        /// <param name="parentStoryboard">Storyboard that will contain the animation</param>
        public void AnimateToNewLayout(CompositeTransform originTransform, CompositeTransform newTransform, Storyboard parentStoryboard)
        {
            // Only animates when the RenderTransform is a CompositeTransform; otherwise nothing is
            // added to the storyboard.
            CompositeTransform currentTransform = this.RenderTransform as CompositeTransform;

            if (currentTransform != null)
            {
                // The animations are reused across all instances of this control. Because of this, we need to set the appropriate
                // target for each target dynamically before using the animations.
                Storyboard.SetTarget(this.scaleX, currentTransform);
                this.scaleX.From = originTransform.ScaleX;

                Storyboard.SetTarget(this.scaleY, currentTransform);
                this.scaleY.From = originTransform.ScaleY;

                Storyboard.SetTarget(this.translateX, currentTransform);
                this.translateX.From = originTransform.TranslateX;

                Storyboard.SetTarget(this.translateY, currentTransform);
                this.translateY.From = originTransform.TranslateY;

                // Sets the targets and the end values, and adds Slide to the parent storyboard.
                this.AnimateToNewLayout(newTransform, parentStoryboard);
            }
        }

        /// <summary>
        /// Animate from its current transformation values to the given parameters
        /// </summary>
        /// <param name="newTransform">Transformation pair to animate the item to</param>
        /// <param name="parentStoryboard">Storyboard that will contain the animation</param>
        public void AnimateToNewLayout(CompositeTransform newTransform, Storyboard parentStoryboard)
        {
            CompositeTransform currentTransform = this.RenderTransform as CompositeTransform;

            if (currentTransform != null)
            {
                // The animations are reused across all instances of this control. Because of this, we need to set the appropriate
                // target for each target dynamically before using the animations.
                Storyboard.SetTarget(this.scaleX, currentTransform);
                this.scaleX.To = newTransform.ScaleX;

                Storyboard.SetTarget(this.scaleY, currentTransform);
                this.scaleY.To = newTransform.ScaleY;

                Storyboard.SetTarget(this.translateX, currentTransform);
                this.translateX.To = newTransform.TranslateX;

                Storyboard.SetTarget(this.translateY, currentTransform);
                this.translateY.To = newTransform.TranslateY;

                // Slide can be added to only one storyboard at a time, so it is added just once
                // even when the layout is animated again.
                if (!parentStoryboard.Children.Contains(this.Slide))
                {
                    parentStoryboard.Children.Add(this.Slide);
                }
            }
        }

        /// <summary>
        /// Sets the transformation values to the target values to make sure that when the animation is complete, the control is in the correct transformation.
        /// </summary>
        /// <param name="source">Source of the event</param>
        /// <param name="e">Event arguments (not used)</param>
        internal void SlideCompleted(object source, System.EventArgs e)
        {
            CompositeTransform currentTransform = this.RenderTransform as CompositeTransform;

            if (currentTransform != null)
            {
                // Keeps the final values once the storyboard ends; the casts throw if
                // AnimateToNewLayout never set the To values.
                currentTransform.ScaleX = (double)this.scaleX.To;
                currentTransform.ScaleY = (double)this.scaleY.To;
                currentTransform.TranslateX = (double)this.translateX.To;
                currentTransform.TranslateY = (double)this.translateY.To;
            }
        }

        /// <summary>
        /// Constructor instantiates the ARClusterControl component, and updates the icons to reflect the Source of data supplied for the UI
        /// </summary>
        /// <param name="cluster">POI Cluster item</param>
        public ARClusterControl(ARClusterItem cluster)
        {
            InitializeComponent();
            // Reads POIItems[0], so the cluster must contain at least one item or this throws.
            this.poiCluster = cluster;
            this.UpdateIcons();

            // Need to remove the slide storyboard from the resources and add them to the parent storyboard to make animation easier
            this.Resources.Remove("Slide");
            Storyboard.SetTarget(Slide, this);
            this.Slide.Completed += this.SlideCompleted;
        }

        /// <summary>
        /// Updates the thumbnails representing each POI in the UI
        /// </summary>
        private void UpdateIcons()
        {
            int count = this.poiCluster.POIItems.Count;
            this.icon1.Source = this.icon2.Source = this.icon3.Source = this.icon4.Source = this.icon5.Source = this.icon6.Source = this.icon7.Source = this.icon8.Source = null;
            this.icon2.Visibility = this.icon3.Visibility = this.icon4.Visibility = this.icon5.Visibility = this.icon6.Visibility = this.icon7.Visibility = this.icon8.Visibility = Visibility.Collapsed;

            // Throws on an empty cluster; icon1 is filled without changing its visibility, and
            // stays empty when the first item has no icon.
            if (this.poiCluster.POIItems[0].Icon != null)
            {
                this.icon1.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[0].Icon, UriKind.Relative));
            }

            // Stops at the first missing item or missing icon, so later slots stay empty. Clusters
            // larger than eight show only the first eight.
            if (count > 1 && this.poiCluster.POIItems[1].Icon != null)
            {
                this.icon2.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[1].Icon, UriKind.Relative));
                this.icon2.Visibility = Visibility.Visible;
            }
            else
            {
                return;
            }

            if (count > 2 && this.poiCluster.POIItems[2].Icon != null)
            {
                this.icon3.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[2].Icon, UriKind.Relative));
                this.icon3.Visibility = Visibility.Visible;
            }
            else
            {
                return;
            }

            if (count > 3 && this.poiCluster.POIItems[3].Icon != null)
            {
                this.icon4.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[3].Icon, UriKind.Relative));
                this.icon4.Visibility = Visibility.Visible;
            }
            else
            {
                return;
            }

            if (count > 4 && this.poiCluster.POIItems[4].Icon != null)
            {
                this.icon5.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[4].Icon, UriKind.Relative));
                this.icon5.Visibility = Visibility.Visible;
            }
            else
            {
                return;
            }

            if (count > 5 && this.poiCluster.POIItems[5].Icon != null)
            {
                this.icon6.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[5].Icon, UriKind.Relative));
                this.icon6.Visibility = Visibility.Visible;
            }
            else
            {
                return;
            }

            if (count > 6 && this.poiCluster.POIItems[6].Icon != null)
            {
                this.icon7.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[6].Icon, UriKind.Relative));
                this.icon7.Visibility = Visibility.Visible;
            }
            else
            {
                return;
            }

            if (count > 7 && this.poiCluster.POIItems[7].Icon != null)
            {
                this.icon8.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[7].Icon, UriKind.Relative));
                this.icon8.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts as an empty cluster; the constructor replaces it straight away.
        /// </summary>
        private ARClusterItem poiCluster = new ARClusterItem();
    }
}
