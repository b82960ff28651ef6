using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TelmeVik.Model;

namespace Nokia.CityLens.UI
{
    /// <summary>
    /// The list of places shown while the phone is held upright: a title with its icon, then one
    /// row per place with its title and distance.
    /// </summary>
    public partial class ListView : UserControl
    {
        private string listIcon;

        public ListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised when a place is tapped; the sender is the place's item.
        /// </summary>
        public event EventHandler ItemSelect;

        /// <summary>
        /// Gets or sets the title above the list.
        /// </summary>
        public string ListTitle
        {
            get { return titleText.Text; }
            set { titleText.Text = value; }
        }

        /// <summary>
        /// Gets or sets the path of the icon beside the title; empty for none.
        /// </summary>
        public string ListIcon
        {
            get
            {
                return listIcon;
            }

            set
            {
                listIcon = value;
                titleIcon.Source = string.IsNullOrEmpty(value) ? null : new BitmapImage(new Uri(value, UriKind.Relative));
            }
        }

        /// <summary>
        /// Shows the given places.
        /// </summary>
        public void Refresh(Collection<ARItem> items)
        {
            itemList.ItemsSource = null;
            itemList.ItemsSource = items;
        }

        private void Item_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (ItemSelect != null)
            {
                ItemSelect(((FrameworkElement)sender).DataContext, EventArgs.Empty);
            }
        }
    }
}
