/*
 * About page code-behind that shows the app version, reveals the improvement program entry on
 * supported variants, logs menu launch events and navigates to sub-pages on tap. It stretches the
 * support hyperlink to its parent's width both on navigation and on load, so the width is applied
 * once layout has produced a non-zero size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Nokia.CityLens.BL;
using System.Windows.Navigation;
using CityLens.I18N;


namespace Nokia.CityLens.UI
{
    public partial class About : PhoneApplicationPage
    {
        public About()
        {
            InitializeComponent();
            // The improvement program entry is only made visible here, when the CC flag is set or
            // on the China variant.
            if (App.CCSupported || App.IsChinaVariant())
            {
                AppImprovementProgram.Visibility = Visibility.Visible;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuAboutLaunch);
            // Before the first layout pass the parent's ActualWidth can still be zero, so Loaded
            // repeats this call.
            setHyperLinkWidth();
            base.OnNavigatedTo(e);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            clVersion.Text = String.Format(StringResources.wpcl_AboutPageAppVersion, DeviceInfo.CityLensVersionId);
            setHyperLinkWidth();
        }

        /// <summary>
        /// Sets hyperlink beside of device width.
        /// </summary>
        private void setHyperLinkWidth()
        {
            FrameworkElement par = aboutSupportHyperlink.Parent as FrameworkElement;
            if (null != par)
            {
                var actualWidth = par.ActualWidth;
                // A zero width means layout has not run yet; skipping it keeps the hyperlink from
                // collapsing to zero width.
                if (actualWidth != 0.0)
                {
                    aboutSupportHyperlink.Width = actualWidth;
                }
            }
        }

        private void improvementProgram_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/UI/ImprovementProgram.xaml", UriKind.Relative));
        }

        private void termsPrivacy_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuPrivacyLaunch);
            NavigationService.Navigate(new Uri("/UI/TermsPrivacy.xaml", UriKind.Relative));
        }

        private void reportaplace_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/UI/ReportAPlace.xaml", UriKind.Relative));
        }
    }
}
