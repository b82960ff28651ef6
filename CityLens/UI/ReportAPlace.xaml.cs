/*
 * A phone page whose code only loads its markup-defined layout and records a usage event through
 * the shared logger each time navigation brings the user to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Nokia.CityLens.BL;
using System.Windows.Threading;
using System.Device.Location;

namespace Nokia.CityLens.UI
{
    public partial class ReportAPlace : PhoneApplicationPage
    {
        public ReportAPlace()
        {
            // Builds the page's elements from its markup.
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Logged on every arrival at the page, including Back navigation.
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuReportAPlaceLaunch);
            base.OnNavigatedTo(e);
        }
    }
}
