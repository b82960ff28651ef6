/*
 * Shows one POIItem as a tile with a title, a distance, a category icon, hidden stars and a
 * favourite badge, and drives its pop-up, pop-down and layout animations. Assigning Item refreshes
 * every visual through reset, so one control can be reused for another item. The Slide and
 * Transition storyboards are taken out of the resources, aimed at the current CompositeTransform
 * and handed to a caller's storyboard. Their Completed handlers then write the target values into
 * that transform. Equality and hashing delegate to the POIItem.
 */
namespace TelmeVik.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Microsoft.Phone.Shell;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;

    using TelmeVik.Model;

    public partial class POIItemControl : UserControl
    {
        #region statics
        /// <summary>
        /// Static, so every instance shares the two brushes that HighLightMe swaps between the
        /// background and the text.
        /// </summary>
        static SolidColorBrush blackBrush = new SolidColorBrush(Colors.Black);
        static SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
        #endregion

        const double animationTime = 0.75;

        double distanceInMeters;

        /// <summary>
        /// Canvas.Left and Canvas.Top as captured by SavePosition. Both start at 0, so calling
        /// RestorePosition before SavePosition moves the control to 0,0.
        /// </summary>
        private double savedXPosition = 0;
        private double savedYPosition = 0;

        /// <summary>
        /// Picks which themed variant of an icon path GetIconPath returns.
        /// </summary>
        private enum POIBackground 
        {
            BLACK = 0,
            WHITE = 1
        }

        private POIItem poiItem;
        
        public POIItemControl(POIItem item)
        {
            this.InitializeComponent();

            // Must come after InitializeComponent, because the setter runs reset, which writes to
            // named child elements.
            this.Item = item;


            // Detaching the storyboard from the resource dictionary lets it become a child of a
            // caller's storyboard in AnimateToNewLayout; the field keeps the reference.
            this.Resources.Remove("Slide");
            Storyboard.SetTarget(this.Slide, this);

            this.Resources.Remove("Transition");
            Storyboard.SetTarget(this.Transition, this);
            // These handlers make the animated end values persist once the storyboards stop.
            this.Slide.Completed += this.SlideCompleted;
            this.Transition.Completed += this.TransitionCompleted;

            this.star1.Visibility = System.Windows.Visibility.Collapsed;
            this.star2.Visibility = System.Windows.Visibility.Collapsed;
            this.star3.Visibility = System.Windows.Visibility.Collapsed;
            this.star4.Visibility = System.Windows.Visibility.Collapsed;
            this.star5.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Every assignment runs reset, even when the same item is assigned again. A null item
        /// fails at once in reset when Item.Title is read.
        /// </summary>
        public POIItem Item { get { return this.poiItem; } set { this.poiItem = value; this.reset(); } }

        private void reset() 
        {
            this.title.Text = this.Item.Title;
            this.distanceInMeters = this.Item.Distance;
            this.distance.DataContext = this.Item;
            string icon = this.Item.Icon;

            if (icon != null)
            {
                // For example, "Images/barSmall.png" becomes "Images/bar.png", so the full-size
                // icon is loaded.
                if (icon.EndsWith("Small.png", StringComparison.OrdinalIgnoreCase))
                {
                    icon = this.Item.Icon.Replace("Small.png", ".png");
                }

                // When Icon is null this line is skipped, so a reused control keeps the previous
                // item's image.
                this.categoryIcon.Source = new BitmapImage(new Uri(icon, UriKind.Relative));
            }

            // Stopping both animations, hiding the badge and clearing the highlight returns a
            // reused control to a plain state.
            this.popupAnimation.Stop();
            this.popdownAnimation.Stop();
            this.favBadge.Visibility = System.Windows.Visibility.Collapsed;
            this.HighLightMe(false);
        }

        public void SavePosition() 
        {
            this.savedXPosition = (double)this.GetValue(Canvas.LeftProperty);
            this.savedYPosition = (double)this.GetValue(Canvas.TopProperty);
        }

        public void RestorePosition() 
        {
            this.SetValue(Canvas.LeftProperty, this.savedXPosition);
            this.SetValue(Canvas.TopProperty, this.savedYPosition);
        }
	
	    #region equals&co
        /// <summary>
        /// Two controls that show equal items compare equal. A control whose poiItem is null throws
        /// here.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType()) 
            {
                return false; // if the other object is null or of a different type, not equal
            }

            POIItemControl other = (POIItemControl)obj;

            return poiItem.Equals(other.poiItem);
        }
        public override int GetHashCode()
        {
            return poiItem.GetHashCode();
        }
        #endregion

        /// <summary>
        /// With smoothTransition, hiding only starts the pop-down; PopDownCompleted does the actual
        /// collapse, so Visibility stays Visible until it finishes.
        /// </summary>
        public void ChangeVisibility(Visibility newVisibility, bool smoothTransition)
        {
            // A show while a pop-down still runs stops it, so PopDownCompleted does not collapse
            // the control afterwards.
            if (newVisibility == System.Windows.Visibility.Visible && popdownAnimation.GetCurrentState() != ClockState.Stopped)
            {
                this.popdownAnimation.Stop();
            }
            // Apart from the stop above, nothing happens when the control is already in the
            // requested state.
            if (newVisibility != this.Visibility)
            {
                if (newVisibility == System.Windows.Visibility.Visible)
                {
                    this.Visibility = System.Windows.Visibility.Visible;
                    if (smoothTransition)
                    {
                        this.popupAnimation.Begin();
                    }
                }
                else 
                {
                    // Suppose a second hide request arrives while the pop-down runs: Visibility is
                    // still Visible and the clock is not Stopped, so the control collapses at
                    // once.
                    if (smoothTransition && popdownAnimation.GetCurrentState() == ClockState.Stopped)
                    {
                        if (popdownAnimation.GetCurrentState() == ClockState.Stopped)
                        {
                            this.popdownAnimation.Begin();
                        }
                    }
                    else 
                    {
                        this.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Stopping the storyboard returns its clock to Stopped, which ChangeVisibility checks
        /// before it starts another pop-down.
        /// </summary>
        private void PopDownCompleted(object sender, EventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Collapsed;
            this.popdownAnimation.Stop();
        }

        /// <summary>
        /// Nothing is queued unless RenderTransform is a CompositeTransform. The four Slide
        /// animations move its scale and translation to the new transform's values, and the caller
        /// starts the parent storyboard.
        /// </summary>
        public void AnimateToNewLayout(CompositeTransform newTransform, Storyboard parentStoryboard, bool fromTransition = false)
        {
            CompositeTransform oldTransform = this.RenderTransform as CompositeTransform;

            if (oldTransform != null)
            {
                Storyboard.SetTarget(this.scaleX, oldTransform);
                this.scaleX.To = newTransform.ScaleX;

                Storyboard.SetTarget(this.scaleY, oldTransform);
                this.scaleY.To = newTransform.ScaleY;

                Storyboard.SetTarget(this.translateX, oldTransform);
                this.translateX.To = newTransform.TranslateX;

                Storyboard.SetTarget(this.translateY, oldTransform);
                this.translateY.To = newTransform.TranslateY;

                // With fromTransition, translateY starts at its target. For a target Y of 120, Y
                // jumps straight to 120 and only X and the scales animate. A null From animates
                // from the current value.
                if (fromTransition)
                {
                    this.translateY.From = newTransform.TranslateY;
                }
                else
                {
                    this.translateY.From = null;
                }
                // The check stops repeated layout passes from adding Slide to the same storyboard
                // twice.
                if (!parentStoryboard.Children.Contains(this.Slide))
                {
                    parentStoryboard.Children.Add(this.Slide);
                }
            }
        }

        public void AnimateTransition(CompositeTransform newTransform, Storyboard parentStoryboard, bool fromMap)
        {
            // Either value of fromMap gives a one-second duration.
            Duration duration = fromMap ? new Duration(TimeSpan.FromSeconds(1)) : new Duration(TimeSpan.FromSeconds(1));

            CompositeTransform oldTransform = this.RenderTransform as CompositeTransform;

            if (oldTransform != null)
            {
                Storyboard.SetTarget(this.tscaleX, oldTransform);
                this.tscaleX.To = newTransform.ScaleX;
                this.tscaleX.Duration = duration;

                Storyboard.SetTarget(this.tscaleY, oldTransform);
                this.tscaleY.To = newTransform.ScaleY;
                this.tscaleY.Duration = duration;

                Storyboard.SetTarget(this.ttranslateX, oldTransform);
                this.ttranslateX.To = newTransform.TranslateX;
                this.ttranslateX.Duration = duration;

                Storyboard.SetTarget(this.ttranslateY, oldTransform);
                this.ttranslateY.To = newTransform.TranslateY;
                this.ttranslateY.Duration = duration;
                
                // The container storyboard gets the same duration as its four children, so it
                // neither cuts them short nor reports completion late.
                this.Transition.Duration = duration;

                if (!parentStoryboard.Children.Contains(this.Transition))
                {
                    parentStoryboard.Children.Add(this.Transition);
                }
            }
        }

        /// <summary>
        /// Writes the targets into the transform so the new layout stays in place after Slide
        /// stops. The casts rely on AnimateToNewLayout having set every To.
        /// </summary>
        internal void SlideCompleted(object source, System.EventArgs e)
        {
            CompositeTransform oldTransform = this.RenderTransform as CompositeTransform;

            if (oldTransform != null)
            {
                oldTransform.ScaleX = (double)this.scaleX.To;
                oldTransform.ScaleY = (double)this.scaleY.To;
                oldTransform.TranslateX = (double)this.translateX.To;
                oldTransform.TranslateY = (double)this.translateY.To;
            }
        }
        /// <summary>
        /// Does the same as SlideCompleted for the Transition animations.
        /// </summary>
        internal void TransitionCompleted(object source, System.EventArgs e)
        {
            CompositeTransform oldTransform = this.RenderTransform as CompositeTransform;

            if (oldTransform != null)
            {
                oldTransform.ScaleX = (double)this.tscaleX.To;
                oldTransform.ScaleY = (double)this.tscaleY.To;
                oldTransform.TranslateX = (double)this.ttranslateX.To;
                oldTransform.TranslateY = (double)this.ttranslateY.To;
            }
        }

        /// <summary>
        /// Swaps a "light_theme" segment for "dark_theme" on a black background, and the other way
        /// round otherwise. For example, "icons/dark_theme/x.png" with WHITE becomes
        /// "icons/light_theme/x.png". The default case behaves like WHITE.
        /// </summary>
        private string GetIconPath(string oldPath, POIBackground poibg)
        {
            string newPath = oldPath;
            switch (poibg)
            {
                case POIBackground.BLACK:
                    if (oldPath.Contains("light_theme"))
                    {
                        newPath = oldPath.Replace("light_theme", "dark_theme");
                    }
                    break;
                case POIBackground.WHITE:
                    if (oldPath.Contains("dark_theme"))
                    {
                        newPath = oldPath.Replace("dark_theme", "light_theme");
                    }
                    break;
                default:
                    if (oldPath.Contains("dark_theme"))
                    {
                        newPath = oldPath.Replace("dark_theme", "light_theme");
                    }
                    break;
            }

            return newPath;
        }

        /// <summary>
        /// Highlighting turns the tile white with black text; otherwise it is black with white
        /// text.
        /// </summary>
        public void HighLightMe(bool IsHighLight)
        {
            if (IsHighLight)
            {
                this.layoutRoot.Background = whiteBrush;
                this.title.Foreground = blackBrush;
                this.distance.Foreground = blackBrush;
            }
            else
            {
                this.layoutRoot.Background = blackBrush;
                this.title.Foreground = whiteBrush;
                this.distance.Foreground = whiteBrush;
            }
        }
        /// <summary>
        /// The badge is only shown or hidden here; reset always hides it again.
        /// </summary>
        public void HighLightBadge(bool IsFavorite)
        {
            if (IsFavorite)
            {
                this.favBadge.Visibility = System.Windows.Visibility.Visible;

            }
            else
            {
                this.favBadge.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

    }
}
