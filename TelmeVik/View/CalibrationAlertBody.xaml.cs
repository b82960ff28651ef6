/*
 * Shows or hides a compass calibration popup according to the AR engine's calibration state. A
 * lazily created shared instance subscribes to the engine once in Start and then applies the
 * current state at once. Each state update is queued on the UI dispatcher, where the code walks up
 * the parent chain to the enclosing CalibrationAlert and its Popup. It centres and opens the popup
 * when the compass is uncalibrated, and closes it with a one-second vibration once the compass is
 * calibrated.
 */
using System;
using TelmeVik.Engine;
using System.Windows;
using Microsoft.Devices;

namespace TelmeVik.View
{
    /// <summary>
    /// Interaction logic for CalibrationAlertBody.
    /// </summary>
    public partial class CalibrationAlertBody
    {
        /// <summary>
        /// AR engine, used to check calibration status
        /// </summary>
        private IAREngineInternal arEngine;

        /// <summary>
        /// Static singleton instance
        /// </summary>
        private static CalibrationAlertBody instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="CalibrationAlertBody"/> class.
        /// </summary>
        public CalibrationAlertBody()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets instance
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static CalibrationAlertBody Instance
        {
            get
            {
                // Created on first access; later reads return the same object.
                if (instance == null)
                {
                    instance = new CalibrationAlertBody();
                }

                return instance;
            }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        internal void Start()
        {
            // The null check keeps the handler from being subscribed again when Start is called
            // more than once.
            if (this.arEngine == null)
            {
                this.arEngine = AREngine.DefaultInstanceInternal;
                this.arEngine.CompassCalibrationChange += this.CalibrationChanged;
            }

            // Applies the current state right away, so the popup matches it without waiting for
            // the next change event.
            this.CalibrationChanged(this.arEngine.CompassCalibrated);
        }

        /// <summary>
        /// Updates the alert visibility when calibration is changed
        /// </summary>
        /// <param name="calibrationState">The calibration state.</param>
        internal void CalibrationChanged(CalibrationState calibrationState)
        {
            // Queued on the dispatcher because the update reads and sets popup and layout
            // properties.
            this.Dispatcher.BeginInvoke(() =>
            {
                FrameworkElement parent = this.Parent as FrameworkElement;

                // Climbs through Parent links until a CalibrationAlert is found; if none is found,
                // the update does nothing.
                while (parent != null && !(parent is CalibrationAlert))
                {
                    parent = parent.Parent as FrameworkElement;
                }

                var alert = parent as CalibrationAlert;

                if (alert == null)
                {
                    return;
                }

                var popup = alert.Parent as System.Windows.Controls.Primitives.Popup;

                if (popup == null)
                {
                    return;
                }

                if (calibrationState == CalibrationState.Uncalibrated && !popup.IsOpen)
                {
                    var mapControl = popup.Parent as FrameworkElement;

                    // A zero size means the host has not been laid out yet, so the popup stays
                    // closed until a later uncalibrated event.
                    if (mapControl != null && mapControl.ActualHeight != 0 && mapControl.ActualWidth != 0)
                    {
                        // Centres the alert: a host 480 wide and an alert 400 wide give an offset
                        // of 40.
                        popup.HorizontalOffset = (mapControl.ActualWidth - alert.Width) / 2;
                        popup.VerticalOffset = (mapControl.ActualHeight - alert.Height) / 2;
                        popup.IsOpen = true;
                    }
                }
                else if (calibrationState != CalibrationState.Uncalibrated && popup.IsOpen)
                {
                    var vibrateController = VibrateController.Default;
                    vibrateController.Start(TimeSpan.FromMilliseconds(1000));
                    popup.IsOpen = false;
                }

                // Reached whenever the popup was found, even if its open state did not change.
                alert.triggerCalibrationAlertChange(popup.IsOpen);
            });
        }
    }
}
