using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Text;
using System.Collections.Generic;

using CityLens.I18N;

namespace TelmeVik.View
{
    public partial class CategoryInfo : UserControl
    {
        private double availableWidth;
        /// <summary>
        /// Cache from the original title to the shortened one, so each distinct title is measured
        /// only once.
        /// </summary>
        private Dictionary<string, string> categoryLabels = new Dictionary<string, string>(5);
        /// <summary>
        /// Turned off when the suffix is empty or is itself wider than the available width. In that
        /// case titles are shown unshortened.
        /// </summary>
        private bool performTruncation = true;

        public CategoryInfo()
        {
            InitializeComponent();

            // Calculate available width in pixels to be used as space to display info
            this.calculateAvailableWidth();
            // Check if the length of the string that indicates that the content
            // is truncated fits the available space
            this.verifySuffix(StringResources.wp_ARSDK_CategoryInfoTitleTruncationSuffix, categoryTitle.FontSize);
        }

        /// <summary>
        /// Sets the title of the control
        /// </summary>
        public string CategoryTitle
        {
            set
            {
                if (value != null)
                {
                    // Labels are cached in a dictionary, if
                    // key is already available, simply return
                    // value identified by that key
                    if (!this.categoryLabels.ContainsKey(value))
                    {
                        // Truncate label if its length exceeds available width
                        string finalLabel = this.adjustLabelLength(value, this.availableWidth, this.categoryTitle.FontSize);
                        // Cache the truncated label
                        this.categoryLabels.Add(value, finalLabel);
                        // Update current string with truncated one
                        this.categoryTitle.Text = finalLabel;
                    }
                    else
                    {
                        // A cached title is reused without measuring again. Null titles are
                        // ignored, so the previous text stays.
                        this.categoryTitle.Text = this.categoryLabels[value];
                    }
                }

            }
        }

        /// <summary>
        /// Sets the source of the image to be displayed as category icon
        /// </summary>
        public String CategoryIcon
        {
            set
            {
                string icon = value;
                // An empty or null icon collapses the image instead of loading an invalid Uri.
                if (string.IsNullOrEmpty(icon) == false)
                {
                    this.categoryIcon.Visibility = Visibility.Visible;
                    this.categoryIcon.Source = new BitmapImage(new Uri(value, UriKind.Relative));
                }
                else
                {
                    this.categoryIcon.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Set available width to a constant value corresponding
        /// to the length of the info box in the triangle layout
        /// </summary>
        private void calculateAvailableWidth()
        {
            // Init available space
            this.availableWidth = 400;
        }

        /// <summary>
        /// Check whether the length of the string identifying
        /// truncation suffix fits to the available space
        /// </summary>
        private void verifySuffix(string suffixString, double fontSize)
        {
            if (String.IsNullOrEmpty(suffixString))
            {
                this.performTruncation = false;
                return;
            }

            TextBlock block = new TextBlock();
            block.Text = suffixString;
            block.FontSize = fontSize;
            // The suffix alone must fit, otherwise shortening could never produce text that is
            // narrow enough.
            this.performTruncation = (block.ActualWidth > this.availableWidth) ? false : true;
        }

        /// <summary>
        /// Truncate the label if exceeds available space. During truncation
        /// an "Ellipsis" is applied to the end of the string
        /// </summary>
        private string adjustLabelLength(string defaultLabel, double maxWidth, double fontSize)
        {
            if (this.performTruncation == false)
            {
                return defaultLabel;
            }

            StringBuilder sbLabel = new StringBuilder(defaultLabel);
            String ellipsis = StringResources.wp_ARSDK_CategoryInfoTitleTruncationSuffix;

            TextBlock block = new TextBlock();
            block.Text = defaultLabel;
            block.FontSize = fontSize;

            // Characters are removed one at a time and the ellipsis is appended before each new
            // measurement, so the result includes the suffix width. If every character is removed
            // before the text fits, the full title is returned unshortened.
            while (block.ActualWidth > maxWidth)
            {
                sbLabel = sbLabel.Remove(sbLabel.Length - 1, 1);
                if (sbLabel.Length == 0)
                {
                    return defaultLabel;
                }
                block.Text = sbLabel + ellipsis;
            }
            return block.Text;
        }
    }
}
