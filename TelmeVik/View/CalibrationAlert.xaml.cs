namespace TelmeVik.View
{
    using System;
    using CityLens.I18N;

    /// <summary>
    /// The alert asking to calibrate the compass. It sits in a popup; its body opens and closes
    /// the popup as the calibration state changes.
    /// </summary>
    public partial class CalibrationAlert
    {
        /// <summary>
        /// Initializes a new instance of the CalibrationAlert class
        /// </summary>
        public CalibrationAlert()
        {
            this.InitializeComponent();
            this.title.Text = StringResources.wp_ARSDK_CalibrationControlTitle;
            this.label1.Text = StringResources.wp_ARSDK_CalibrationControlLabel1;
            this.label2.Text = StringResources.wp_ARSDK_CalibrationControlLabel2;
        }

        /// <summary>
        /// Occurs after each calibration change, with whether the alert is open
        /// </summary>
        public event Action<bool> CalibrationAlertChange;

        /// <summary>
        /// Starts following the compass calibration
        /// </summary>
        public void Start()
        {
            this.body.Start();
        }

        /// <summary>
        /// Raises CalibrationAlertChange
        /// </summary>
        /// <param name="isOpen">Whether the alert is open</param>
        internal void triggerCalibrationAlertChange(bool isOpen)
        {
            if (this.CalibrationAlertChange != null)
            {
                this.CalibrationAlertChange(isOpen);
            }
        }
    }
}
