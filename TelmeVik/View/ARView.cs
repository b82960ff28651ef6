namespace TelmeVik.View
{
    using System;
    using System.Collections.ObjectModel;
    using System.Device.Location;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Xna.Framework;
    using TelmeVik.Engine;
    using TelmeVik.Model;
    using Point = System.Windows.Point;

    /// <summary>
    /// Base of the augmented reality views: a canvas fed by the AR engine. Items, heading and
    /// attitude reach the derived view through its hooks, from the first UI-thread turn after the
    /// view has been constructed.
    /// </summary>
    public abstract class ARView : Canvas, IARView
    {
        /// <summary>
        /// Initializes a new instance of the ARView class
        /// </summary>
        protected ARView()
        {
            // The view fills the landscape screen: its height is the screen's width.
            this.Height = Application.Current.Host.Content.ActualWidth;
            this.Dispatcher.BeginInvoke(() =>
            {
                IAREngine engine = AREngine.DefaultInstance;
                engine.ARItemsUpdated += (items, queryDirectives) =>
                {
                    this.Location = engine.Location;
                    this.ARItems = items;
                    this.OnARItemsChanged();
                };
                engine.HeadingChanged += heading =>
                {
                    this.Heading = heading;
                    this.OnHeadingChanged();
                };
                engine.AttitudeChanged += (pitch, roll, yaw) =>
                {
                    this.RotationMatrix = engine.RotationMatrix;
                    this.OnAttitudeChanged();
                };
            });
        }

        /// <summary>
        /// Occurs when the user taps where there is no item
        /// </summary>
        public event EventHandler<Point> EmptyTap;

        /// <summary>
        /// Gets or sets the items shown
        /// </summary>
        public Collection<ARItem> ARItems { get; set; }

        /// <summary>
        /// Gets or sets the rotation matrix of the device
        /// </summary>
        public Matrix RotationMatrix { get; set; }

        /// <summary>
        /// Gets or sets the current location
        /// </summary>
        public GeoCoordinate Location { get; set; }

        /// <summary>
        /// Gets or sets the compass heading
        /// </summary>
        public double Heading { get; set; }

        /// <summary>
        /// Raises EmptyTap
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="position">Tapped point</param>
        public void TriggerEmptyTap(object sender, Point position)
        {
            if (this.EmptyTap != null)
            {
                this.EmptyTap(sender, position);
            }
        }

        /// <summary>
        /// Called when the engine has a new set of items
        /// </summary>
        protected abstract void OnARItemsChanged();

        /// <summary>
        /// Called when the heading changes
        /// </summary>
        protected abstract void OnHeadingChanged();

        /// <summary>
        /// Called when the attitude of the device changes
        /// </summary>
        protected abstract void OnAttitudeChanged();
    }
}
