/*
 * Shows the analytics opt-in switch and keeps it in step with the OptIn flag of the shared
 * HacLogger. Each arrival logs a launch event and sets the switch from the flag. Each click writes
 * the switch into the flag and redraws the switch from it.
 */
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Nokia.CityLens.BL;
using CityLens.I18N;

namespace Nokia.CityLens.UI
{
    /// <summary>
    /// The improvement program, opened from About: opts in or out of analytics.
    /// </summary>
    public partial class ImprovementProgram : PhoneApplicationPage
    {
        public ImprovementProgram()
        {
            InitializeComponent();
            PageTitle.Text = StringResources.wpcl_ImprovementProgramPageTitle;
            TextRun1.Text = StringResources.wpcl_ImprovementProgramPageTextRun1;
            TextRun2.Text = StringResources.wpcl_ImprovementProgramPageTextRun2;
            participateToggleSwitch.Header = StringResources.wpcl_ImprovementProgramPageParticipateCheckbox;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            HacLogger.DefaultInstance.LogEvent(HacLogger.NACLogEvent.MenuImprovementProgramLaunch);
            this.showOptIn(HacLogger.DefaultInstance.OptIn);
            base.OnNavigatedTo(e);
        }

        private void participateToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate switch counts as opting out.
            HacLogger.DefaultInstance.OptIn = participateToggleSwitch.IsChecked == true;
            // Redraws from the logger's value rather than the switch's, so the label always
            // matches what OptIn holds after the set.
            this.showOptIn(HacLogger.DefaultInstance.OptIn);
        }

        private void showOptIn(bool optIn)
        {
            participateToggleSwitch.IsChecked = optIn;
            participateToggleSwitch.Content = optIn ? StringResources.wpcl_ImprovementToggleSwitchOn : StringResources.wpcl_ImprovementToggleSwitchOff;
        }
    }
}
