/*
 * Edits persisted user settings: distance units, 2D or 3D layout mode, location consent, a flag
 * that asks for the POI cache to be cleared, and, in DEBUG builds, access to a debug page. Most
 * values are read on Loaded and written back through AppSettings as soon as a control changes. The
 * distance unit is also pushed straight into AREngine. The location toggle is re-read on every
 * navigation to the page, so a change made elsewhere shows up when the user returns.
 */
using CityLens.I18N;
using TelmeVik.Engine;
using Nokia.CityLens.BL;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Nokia.CityLens.UI
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        private bool isDistanceInKM;
        private bool feedbackDisabled;
        private bool layoutModeIs2D;

        public SettingsPage()
        {
            InitializeComponent();
            this.EnableDebugSettings();
            // Settings are loaded on Loaded rather than here, because the picker's items and the
            // buttons are set up from the values at that point.
            this.Loaded += new RoutedEventHandler(settingsPage_Loaded);
        }

        void settingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Load setting: distance
            string distanceSetting = AppSettings.GetSetting("Distance_units");
            // A missing or empty setting counts as metric. Any stored value other than "metric"
            // selects imperial.
            isDistanceInKM = string.IsNullOrEmpty(distanceSetting) || distanceSetting.Equals("metric");
            initDistancePicker(isDistanceInKM);
            // Subscribed only after the initial selection is set, so restoring the saved unit does
            // not run the handler and write the setting back.
            DistancePicker.SelectionChanged += new SelectionChangedEventHandler(DistancePicker_SelectionChanged);

            // Load setting: feedback
            feedbackDisabled = AppSettings.GetSetting<bool>("Feedback_disabled");
            // Load setting: layout mode
            layoutModeIs2D = AppSettings.GetSetting<bool>("LayoutMode_two_D");
            this.setModeButtons(layoutModeIs2D);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (AppSettings.GetSetting<bool>("TOS_location_enabled"))
            {
                locationToggleSwitch.IsChecked = true;
                locationToggleSwitch.Content = StringResources.wpcl_LocationPageLocationToggleContentOn;
            }
            else
            {
                locationToggleSwitch.IsChecked = false;
                locationToggleSwitch.Content = StringResources.wpcl_LocationPageLocationToggleContentOff;
            }
            base.OnNavigatedTo(e);
        }

        /** Display mode **/
        private void settingModeButton_Click(object sender, RoutedEventArgs e)
        {
            // The 2D button selects 2D. Any other button wired to this handler selects 3D. The new
            // highlight is applied before the value is saved.
            layoutModeIs2D = ((Button)sender == Setting2DButton);
            setModeButtons(layoutModeIs2D);
            AppSettings.SaveSetting<bool>("LayoutMode_two_D", layoutModeIs2D);
        }

        private void setModeButtons(bool modeIs2D)
        {
            if (modeIs2D)
            {
                this.Setting2DButton.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                this.Setting3DButton.Background = (Brush)Application.Current.Resources["PhoneBackgroundBrush"];
                this.Setting3DButton.Background = new SolidColorBrush(Colors.Gray);
            }
            else
            {
                this.Setting3DButton.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                this.Setting2DButton.Background = (Brush)Application.Current.Resources["PhoneBackgroundBrush"];
                this.Setting2DButton.Background = new SolidColorBrush(Colors.Gray);
            }
        }

        /** Distance units **/
        private void initDistancePicker(bool isKm)
        {
            string target = isKm ?
                StringResources.wpcl_SettingsPageDistanceUnitMetric :
                StringResources.wpcl_SettingsPageDistanceUnitImperial;
            // Matches items by their localized display text, so the picker content must use the
            // same resource strings. If no item matches, the current selection is left unchanged.
            foreach (ListPickerItem item in DistancePicker.Items)
            {
                if ((item.Content as string).Equals(target))
                {
                    DistancePicker.SelectedItem = item;
                }
            }
        }

        private void DistancePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes are ignored while the picker is not visible.
            if (DistancePicker.Visibility == Visibility.Visible)
            {
                // Take current selected item
                ListPickerItem lpi = (sender as ListPicker).SelectedItem as ListPickerItem;
                string lpiString = lpi.Content as string;
                // Maps the localized display text back to the stored, language-independent values
                // "imperial" or "metric". It also updates the AR engine, so distances change
                // without a restart.
                if (StringResources.wpcl_SettingsPageDistanceUnitImperial.Equals(lpiString))
                {
                    this.isDistanceInKM = false;
                    AppSettings.SaveSetting<string>("Distance_units", "imperial");
                    AREngine.DefaultInstance.DistanceUnit = ARDistanceUnit.Imperial;
                }
                else if (StringResources.wpcl_SettingsPageDistanceUnitMetric.Equals(lpiString))
                {
                    this.isDistanceInKM = true;
                    AppSettings.SaveSetting<string>("Distance_units", "metric");
                    AREngine.DefaultInstance.DistanceUnit = ARDistanceUnit.Metric;
                }
            }
        }

        private void locationToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            ToggleSwitch toggler = sender as ToggleSwitch;
            // A null IsChecked falls through with the unchecked state, so only an explicit true
            // saves consent.
            if (toggler.IsChecked != null)
            {
                if (toggler.IsChecked.Value == true)
                {
                    AppSettings.SaveSetting<bool>("TOS_location_enabled", true);
                    locationToggleSwitch.Content = StringResources.wpcl_LocationPageLocationToggleContentOn;
                    return;
                }
            }
            AppSettings.SaveSetting<bool>("TOS_location_enabled", false);
            locationToggleSwitch.Content = StringResources.wpcl_LocationPageLocationToggleContentOff;
        }

        private void btnClearCache_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // No need to clear it here as we'd want it to be cleared on AppStart.
            AppSettings.SaveSetting<bool>("ClearPOICache", true);
        }

        /// <summary>
        /// With this attribute, calls to this method are dropped in non-DEBUG builds. The button
        /// then keeps the visibility set in the page markup.
        /// </summary>
        [Conditional("DEBUG")]
        private void EnableDebugSettings()
        {
            this.DebugSettingsButton.Visibility = Visibility.Visible;
        }

        private void DebugSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/UI/DebugSettingsPage.xaml", UriKind.Relative));
        }
    }
}
