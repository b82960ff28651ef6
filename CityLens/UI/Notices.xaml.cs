/*
 * Shows a static notices page and logs a menu-launch analytics event each time the page is
 * navigated to, including when the user returns to it.
 */
using CityLens.I18N;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Nokia.CityLens.BL;

namespace Nokia.CityLens.UI
{
    public partial class Notices : PhoneApplicationPage
    {
        public Notices()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Logs before calling the base handler, so the event is recorded on every arrival at
            // the page, whatever the navigation mode.
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuNoticesLaunch);
            base.OnNavigatedTo(e);
        }
    }
}
