/*
 * Shows a one-page notice with an image matched to the light or dark theme, counts in stored
 * settings each time the page is constructed, and offers two exits: continuing to the Category
 * page or launching an external maps app in AR mode through a URI. The static hasBeenShown flag
 * records display within the current process, while NeedToShow always reports false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Resources;
using Nokia.CityLens.BL;
using Windows.System;

namespace Nokia.CityLens.UI
{
    public partial class LiveSightRedirect : PhoneApplicationPage
    {
        private static bool hasBeenShown = false;
        public static bool HasBeenShown { get { return hasBeenShown; } }

        /// <summary>
        /// Read once when the class is first used; each constructor call increments it and saves
        /// it, so the stored count grows by one per page instance.
        /// </summary>
        private static int messageShownCount = AppSettings.GetSetting<int>("EOL_messageShownCount");
        public static bool NeedToShow { get { return false; } }

        public LiveSightRedirect()
        {
            InitializeComponent();
            if (!Utility.IsDarkTheme(Application.Current.Resources))
            {
                BitmapImage image = new BitmapImage(new Uri("/CityLens;component/Data/light_theme/light_theme_migration_image.png", UriKind.Relative));
                MigrationImage.Source = image;
            }

            AppSettings.SaveSetting("EOL_messageShownCount", ++messageShownCount);
            LiveSightRedirect.hasBeenShown = true;
        }

        private void ContinueTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Passes forwardURI on as a bare query key, without its value.
            if (NavigationContext.QueryString.ContainsKey("forwardURI"))
            {
                NavigationService.Navigate(new Uri("/UI/Category.xaml?forwardURI", UriKind.Relative));
            }
            else
            {
                NavigationService.Navigate(new Uri("/UI/Category.xaml", UriKind.Relative));
            }
        }

        private void StartTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            LaunchMaps();
        }

        private async void LaunchMaps()
        {
            var uri = new Uri("explore-maps://v2.2/explore/places/?mode=ar");
            await Launcher.LaunchUriAsync(uri);
        }
    }
}
