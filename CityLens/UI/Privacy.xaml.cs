/*
 * Shows the privacy page, whose button text is built once in the constructor from localized
 * resources, and logs a menu-launch event on every navigation to the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Nokia.CityLens.BL;

namespace Nokia.CityLens.UI
{
    public partial class Privacy : PhoneApplicationPage
    {
        public Privacy()
        {
            InitializeComponent();
            string privacyString = global::CityLens.I18N.StringResources.wplegal_about_privacy_supplement;
            // Fills the format placeholders in the localized privacy supplement with the localized
            // app name, so translations can place the name wherever their grammar needs it.
            string composedPrivacyString = String.Format(privacyString, global::CityLens.I18N.StringResources.wphv_AppName);
            this.privacyButton.Content = composedPrivacyString;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuPrivacyLaunch);
            base.OnNavigatedTo(e);
        }
    }
}
