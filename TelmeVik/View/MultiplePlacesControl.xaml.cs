/*
 * Displays a cluster of points of interest as a control with up to four category icons on a
 * canvas, a distance label taken from the first item, and a count of all items. Assigning Source
 * resets the freeze and cluster-view flags, then refreshes icons, distance and count in turn; the
 * icon refresh rebuilds the looping storyboard mySB that nudges the icons. ClusterViewEnabled
 * stops or restarts that loop and swaps the sign image. AnimateToNewLayout aims the Slide
 * storyboard's key frames at the control's CompositeTransform and hands Slide to a caller's
 * storyboard, and SlideCompleted copies the end values back into the transform.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using TelmeVik.Model;

using CityLens.I18N;

namespace TelmeVik.View
{
    public partial class MultiplePlacesControl : UserControl
    {
        public MultiplePlacesControl(ARClusterItem cluster)
        {
            InitializeComponent();
            this.Source = cluster;
            // Slide is taken out of the control's resources so it can be added as a child of the
            // caller's storyboard in AnimateToNewLayout; the storyboard itself targets this
            // control.
            this.Resources.Remove("Slide");
            Storyboard.SetTarget(this.Slide, this);
        }
        /// <summary>
        /// Holds the cluster being shown; the constructor replaces it through Source before any
        /// update reads it.
        /// </summary>
        private ARClusterItem poiCluster = new ARClusterItem();
        public ARClusterItem Source 
        {
            get 
            {
                return this.poiCluster; 
            }
            set 
            {
                this.poiCluster = value;
                // FreezeEnabled is cleared first so that setting ClusterViewEnabled to false
                // restarts mySB and shows the closed sign; UpdateIcons then stops, rebuilds and
                // begins mySB again.
                FreezeEnabled = false;
                ClusterViewEnabled = false;
                this.UpdateIcons();
                this.UpdateDistance();
                this.UpdatePoiCount();
            } 
        }

        /// <summary>
        /// Fills the four icon slots by item count: four or more shows the first four items,
        /// exactly three leaves slot 4 blank, and any other count puts item 0 in slot 1 and item 1
        /// in slot 4 with blanks in slots 2 and 3. An item whose Icon is null leaves its slot with
        /// whatever image it had before.
        /// </summary>
        private void UpdateIcons() 
        {
            sign.Source = new BitmapImage(new Uri("/Data/ClusterClose-WXGA.png", UriKind.Relative));
            if (this.poiCluster.POIItems.Count >= 4)
            {
                if (this.poiCluster.POIItems[0].Icon != null)
                {
                    this.categoryIcon1.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[0].Icon, UriKind.Relative));
                }
                if (this.poiCluster.POIItems[1].Icon != null)
                {
                    this.categoryIcon2.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[1].Icon, UriKind.Relative));
                }
                if (this.poiCluster.POIItems[2].Icon != null)
                {
                    this.categoryIcon3.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[2].Icon, UriKind.Relative));
                }
                if (this.poiCluster.POIItems[3].Icon != null)
                {
                    this.categoryIcon4.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[3].Icon, UriKind.Relative));
                }
            }
            else if (this.poiCluster.POIItems.Count == 3)
            {
                if (this.poiCluster.POIItems[0].Icon != null)
                {
                    this.categoryIcon1.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[0].Icon, UriKind.Relative));
                }
                if (this.poiCluster.POIItems[1].Icon != null)
                {
                    this.categoryIcon2.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[1].Icon, UriKind.Relative));
                }
                if (this.poiCluster.POIItems[2].Icon != null)
                {
                    this.categoryIcon3.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[2].Icon, UriKind.Relative));
                }
                this.categoryIcon4.Source = new BitmapImage(new Uri("/Data/PoiClusterCategoryBlank-WVGA-20px.png", UriKind.Relative));
            }
            else
            {
                if (this.poiCluster.POIItems[0].Icon != null)
                {
                    this.categoryIcon1.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[0].Icon, UriKind.Relative));
                }
                if (this.poiCluster.POIItems[1].Icon != null)
                {
                    this.categoryIcon4.Source = new BitmapImage(new Uri(this.poiCluster.POIItems[1].Icon, UriKind.Relative));
                }
                this.categoryIcon2.Source = new BitmapImage(new Uri("/Data/PoiClusterCategoryBlank-WVGA-20px.png", UriKind.Relative));
                this.categoryIcon3.Source = new BitmapImage(new Uri("/Data/PoiClusterCategoryBlank-WVGA-20px.png", UriKind.Relative));
            }
            // Stopping and clearing first keeps each Source assignment from piling new animations
            // onto the old ones.
            this.mySB.Stop();
            this.mySB.Children.Clear();

            // Each icon moves 13 pixels on both axes over 1 second and back over another second,
            // starting 4 seconds into the storyboard, so with the forever repeat set below each
            // 6-second cycle is 4 seconds still and 2 seconds of motion.
            double animationLength = 13;
            double duration = 1;

            // Icon 1 moves right and down; the start point is its Canvas.Left and Canvas.Top read
            // at this moment, so a later move of the icon is not picked up until the next rebuild.
            var icon1LeftAnimation = new DoubleAnimation();
            icon1LeftAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon1LeftAnimation.AutoReverse = true;
            icon1LeftAnimation.From = Canvas.GetLeft(categoryIcon1);
            icon1LeftAnimation.To = Canvas.GetLeft(categoryIcon1) + animationLength;
            icon1LeftAnimation.BeginTime = new TimeSpan(0, 0, 4);

            var icon1TopAnimation = new DoubleAnimation();
            icon1TopAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon1TopAnimation.AutoReverse = true;
            icon1TopAnimation.From = Canvas.GetTop(categoryIcon1);
            icon1TopAnimation.To = Canvas.GetTop(categoryIcon1) + animationLength;
            icon1TopAnimation.BeginTime = new TimeSpan(0, 0, 4);

            Storyboard.SetTargetProperty(icon1LeftAnimation, new PropertyPath(Canvas.LeftProperty));
            Storyboard.SetTarget(icon1LeftAnimation, categoryIcon1);
            this.mySB.Children.Add(icon1LeftAnimation);
            Storyboard.SetTargetProperty(icon1TopAnimation, new PropertyPath(Canvas.TopProperty));
            Storyboard.SetTarget(icon1TopAnimation, categoryIcon1);
            this.mySB.Children.Add(icon1TopAnimation);

            // Icon 2 moves left and down, because its Left target subtracts the offset.
            var icon2LeftAnimation = new DoubleAnimation();
            icon2LeftAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon2LeftAnimation.AutoReverse = true;
            icon2LeftAnimation.From = Canvas.GetLeft(categoryIcon2);
            icon2LeftAnimation.To = Canvas.GetLeft(categoryIcon2) - animationLength;
            icon2LeftAnimation.BeginTime = new TimeSpan(0, 0, 4);

            var icon2TopAnimation = new DoubleAnimation();
            icon2TopAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon2TopAnimation.AutoReverse = true;
            icon2TopAnimation.From = Canvas.GetTop(categoryIcon2);
            icon2TopAnimation.To = Canvas.GetTop(categoryIcon2) + animationLength;
            icon2TopAnimation.BeginTime = new TimeSpan(0, 0, 4);


            Storyboard.SetTargetProperty(icon2LeftAnimation, new PropertyPath(Canvas.LeftProperty));
            Storyboard.SetTarget(icon2LeftAnimation, categoryIcon2);
            this.mySB.Children.Add(icon2LeftAnimation);
            Storyboard.SetTargetProperty(icon2TopAnimation, new PropertyPath(Canvas.TopProperty));
            Storyboard.SetTarget(icon2TopAnimation, categoryIcon2);
            this.mySB.Children.Add(icon2TopAnimation);

            // Icon 3 moves right and up, because its Top target subtracts the offset.
            var icon3LeftAnimation = new DoubleAnimation();
            icon3LeftAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon3LeftAnimation.AutoReverse = true;
            icon3LeftAnimation.From = Canvas.GetLeft(categoryIcon3);
            icon3LeftAnimation.To = Canvas.GetLeft(categoryIcon3) + animationLength;
            icon3LeftAnimation.BeginTime = new TimeSpan(0, 0, 4);

            var icon3TopAnimation = new DoubleAnimation();
            icon3TopAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon3TopAnimation.AutoReverse = true;
            icon3TopAnimation.From = Canvas.GetTop(categoryIcon3);
            icon3TopAnimation.To = Canvas.GetTop(categoryIcon3) - animationLength;
            icon3TopAnimation.BeginTime = new TimeSpan(0, 0, 4);


            Storyboard.SetTargetProperty(icon3LeftAnimation, new PropertyPath(Canvas.LeftProperty));
            Storyboard.SetTarget(icon3LeftAnimation, categoryIcon3);
            this.mySB.Children.Add(icon3LeftAnimation);
            Storyboard.SetTargetProperty(icon3TopAnimation, new PropertyPath(Canvas.TopProperty));
            Storyboard.SetTarget(icon3TopAnimation, categoryIcon3);
            this.mySB.Children.Add(icon3TopAnimation);

            // Icon 4 moves left and up, since both of its targets subtract the offset.
            var icon4LeftAnimation = new DoubleAnimation();
            icon4LeftAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon4LeftAnimation.AutoReverse = true;
            icon4LeftAnimation.From = Canvas.GetLeft(categoryIcon4);
            icon4LeftAnimation.To = Canvas.GetLeft(categoryIcon4) - animationLength;
            icon4LeftAnimation.BeginTime = new TimeSpan(0, 0, 4);

            var icon4TopAnimation = new DoubleAnimation();
            icon4TopAnimation.Duration = new Duration(TimeSpan.FromSeconds(duration));
            icon4TopAnimation.AutoReverse = true;
            icon4TopAnimation.From = Canvas.GetTop(categoryIcon4);
            icon4TopAnimation.To = Canvas.GetTop(categoryIcon4) - animationLength;
            icon4TopAnimation.BeginTime = new TimeSpan(0, 0, 4);


            Storyboard.SetTargetProperty(icon4LeftAnimation, new PropertyPath(Canvas.LeftProperty));
            Storyboard.SetTarget(icon4LeftAnimation, categoryIcon4);
            this.mySB.Children.Add(icon4LeftAnimation);
            Storyboard.SetTargetProperty(icon4TopAnimation, new PropertyPath(Canvas.TopProperty));
            Storyboard.SetTarget(icon4TopAnimation, categoryIcon4);
            this.mySB.Children.Add(icon4TopAnimation);

            this.mySB.RepeatBehavior = RepeatBehavior.Forever;

            this.mySB.Begin();
        }


        /// <summary>
        /// Sizes the distance label and the whole control; the control width is 60 plus the label
        /// width plus 40, so a short label clamped to 70 gives 170 and a label cut to 120 gives at
        /// most 220.
        /// </summary>
        private void UpdateDistance() 
        {
            double normalDistance = 60;
            double expandedWidth = 40;
            double minimumWidth = 70;
            double maximumWidth = 120;
            // The starting value is overwritten through the out parameter before it is used.
            double parentControlWidth = 70;

            // Only the first item's distance is shown for the whole cluster.
            this.groupDistance.Text = AdjustDistanceLength(this.poiCluster.POIItems[0].DistanceText, minimumWidth, maximumWidth, this.groupDistance.FontSize, out parentControlWidth);
            this.groupDistance.Width = parentControlWidth;

            this.layoutRoot.Width = normalDistance + parentControlWidth + expandedWidth;
        }

        /// <summary>
        /// Measures the text in a TextBlock that is not part of the visual tree, at the given font
        /// size. Text no wider than minWidth is returned unchanged and reported as minWidth; wider
        /// text loses its last character until it fits maxWidth, with no ellipsis added, and its
        /// measured width is reported. For example, text measuring 90 stays as it is and reports
        /// 90.
        /// </summary>
        string AdjustDistanceLength(string defaultDistanceText, double minWidth, double maxWidth, double fontSize, out double adjustedWidth)
        {
            TextBlock block = new TextBlock();
            block.Text = defaultDistanceText;
            block.FontSize = fontSize;
            if (block.ActualWidth <= minWidth)
            {
                adjustedWidth = minWidth;
                return block.Text;
            }
            // The loop ends at the latest when the text is empty, since an empty TextBlock
            // measures 0.
            while (block.ActualWidth > maxWidth)
            {
                block.Text = block.Text.Remove(block.Text.Length - 1, 1);
            }
            
            adjustedWidth = block.ActualWidth;
            return block.Text;
        }

        private void UpdatePoiCount()
        {
            // The count is of every item in the cluster, not just the up to four whose icons are
            // shown.
            this.poiCount.Text = String.Format(StringResources.wp_ARSDK_MultiplePlacesSummaryLabel, this.Source.POIItems.Count);
        }


        /// <summary>
        /// This property indicates whether the freeze button has been pressed
        /// </summary>
        public bool FreezeEnabled { get; set; }
        
        /// CLUSTER VIEW
        public Boolean ClusterViewEnabled
        {
            // Setter only: true stops the icon animation and shows the open sign; false shows the
            // closed sign and restarts the animation unless FreezeEnabled is set.
            set 
            {
                if (value)
                {
                    this.mySB.Stop();
                    this.sign.Source = new BitmapImage(new Uri("/Data/ClusterOpen-WXGA.png", UriKind.Relative));
                }
                else
                {
                    if (!this.FreezeEnabled)
                    {
                        this.mySB.Begin();
                    }
                    this.sign.Source = new BitmapImage(new Uri("/Data/ClusterClose-WXGA.png", UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// Changes the visibility property of the UserControl.
        /// </summary>
        /// <param name="newVisibility">
        /// New value for the Visibility property
        /// </param>
        /// <param name="smoothTransition">
        /// If false and the new Visibility is Collapsed, the control is hidden immediately;
        /// if true, the control is left as it is.
        /// </param>
        public void ChangeVisibility(Visibility newVisibility, bool smoothTransition)
        {
            // Asking for the current visibility does nothing, and showing the control always
            // happens at once whatever smoothTransition says.
            if (newVisibility != this.Visibility)
            {
                if (newVisibility == Visibility.Visible)
                {
                    this.Visibility = Visibility.Visible;
                }
                else if (smoothTransition == false)
                {
                    this.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Does nothing unless RenderTransform is a CompositeTransform. Otherwise it points the
        /// scale and translate animations at that transform and writes the new transform's values
        /// into their first key frames, which SlideCompleted later reads back. Nothing starts here;
        /// the caller runs parentStoryboard.
        /// </summary>
        public void AnimateToNewLayout(CompositeTransform newTransform, Storyboard parentStoryboard)
        {
            CompositeTransform currentTransform = this.RenderTransform as CompositeTransform;
            if (currentTransform != null)
            {
                Storyboard.SetTarget(this.scaleX, currentTransform);
                this.scaleX.KeyFrames[0].Value = newTransform.ScaleX;

                Storyboard.SetTarget(this.scaleY, currentTransform);
                this.scaleY.KeyFrames[0].Value = newTransform.ScaleY;

                Storyboard.SetTarget(this.translateX, currentTransform);
                this.translateX.KeyFrames[0].Value = newTransform.TranslateX;

                Storyboard.SetTarget(this.translateY, currentTransform);
                this.translateY.KeyFrames[0].Value = newTransform.TranslateY;

                // Slide is added at most once, so repeated calls only update its targets and end
                // values.
                if (!parentStoryboard.Children.Contains(this.Slide))
                {
                    parentStoryboard.Children.Add(this.Slide);
                }
            }
        }

        /// <summary>
        /// Writes the end values into the transform so the new layout persists after the storyboard
        /// stops holding them. The end values are those AnimateToNewLayout put in the key frames.
        /// </summary>
        internal void SlideCompleted(object source, EventArgs e)
        {
            // When RenderTransform is not a CompositeTransform nothing is written, matching
            // AnimateToNewLayout, which then leaves the key frames unchanged.
            CompositeTransform currentTransform = this.RenderTransform as CompositeTransform;
            if (currentTransform != null)
            {
                currentTransform.ScaleX = scaleX.KeyFrames[0].Value;
                currentTransform.ScaleY = scaleY.KeyFrames[0].Value;
                currentTransform.TranslateX = translateX.KeyFrames[0].Value;
                currentTransform.TranslateY = translateY.KeyFrames[0].Value;
            }
        }
    }
}
