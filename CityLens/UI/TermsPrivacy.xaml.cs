/*
 * Shows the terms-and-privacy menu with localized labels and logs a launch event on every arrival.
 * Each link then navigates by relative URI to its own page.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Nokia.CityLens.BL;
using CityLens.I18N;

namespace Nokia.CityLens.UI
{
    /// <summary>
    /// Terms and privacy, opened from About: leads to the privacy and the notices pages.
    /// </summary>
    public partial class TermsPrivacy : PhoneApplicationPage
    {
        public TermsPrivacy()
        {
            InitializeComponent();
            PageTitle.Text = StringResources.wplegal_about_terms_privacy;
            privacyLink.Content = StringResources.wplegal_about_privacy;
            noticesLink.Content = StringResources.wplegal_about_notices;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Runs on every navigation to this page, including a return with Back from the privacy
            // or notices page, so one visit can log several launches.
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuTermsPrivacyLaunch);
            base.OnNavigatedTo(e);
        }

        private void privacyLink_Click(object sender, RoutedEventArgs e)
        {
            // The relative path must match the page's location in the app package, or the
            // navigation fails.
            NavigationService.Navigate(new Uri("/UI/Privacy.xaml", UriKind.Relative));
        }

        private void noticesLink_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/UI/Notices.xaml", UriKind.Relative));
        }
    }
}
