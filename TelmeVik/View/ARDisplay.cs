namespace TelmeVik.View
{
    using System.Collections.ObjectModel;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Microsoft.Devices;
    using TelmeVik.Engine;
    using TelmeVik.Model;

    /// <summary>
    /// The camera viewfinder behind the AR view. Starting it starts the camera and the AR engine.
    /// </summary>
    public class ARDisplay : Canvas
    {
        private PhotoCamera camera;

        /// <summary>
        /// Gets a value indicating whether the viewfinder is frozen
        /// </summary>
        public bool IsFrozen { get; private set; }

        /// <summary>
        /// Gets the AR engine that the display runs
        /// </summary>
        public IAREngine Engine
        {
            get { return AREngine.DefaultInstance; }
        }

        /// <summary>
        /// Gets or sets the items of the engine
        /// </summary>
        public Collection<ARItem> ARItems
        {
            get { return this.Engine.ARItems; }
            set { this.Engine.SetItemList(value, this.Engine.QueryDirectives); }
        }

        /// <summary>
        /// Starts the camera and the AR engine
        /// </summary>
        public void Start()
        {
            this.camera = new PhotoCamera(CameraType.Primary);
            this.Engine.Start();
        }

        /// <summary>
        /// Stops the camera and the AR engine
        /// </summary>
        public void Stop()
        {
            if (this.camera != null)
            {
                this.camera.Dispose();
                this.camera = null;
                this.Engine.Stop();
            }
        }

        /// <summary>
        /// Freezes the viewfinder on its current picture
        /// </summary>
        public void Freeze()
        {
            this.IsFrozen = true;
        }

        /// <summary>
        /// Lets the viewfinder follow the camera again
        /// </summary>
        public void UnFreeze()
        {
            this.IsFrozen = false;
        }

        /// <summary>
        /// Turns the viewfinder by the angle about the middle of a view of the given size
        /// </summary>
        /// <param name="angle">Angle in degrees</param>
        /// <param name="width">Width of the view</param>
        /// <param name="height">Height of the view</param>
        public void RotateViewFinder(int angle, int width, int height)
        {
            this.RenderTransform = new RotateTransform { Angle = angle, CenterX = width / 2, CenterY = height / 2 };
        }
    }
}
