// Stand-in for the phone's devices (Microsoft.Devices): the vibration motor, which records what it
// was asked so the phone program can print it, and the camera, which is on between its creation
// and Dispose.
namespace Microsoft.Devices
{
    using System;
    using System.Collections.Generic;

    /// <summary>The vibration motor.</summary>
    public sealed class VibrateController
    {
        private static readonly VibrateController defaultController = new VibrateController();

        private VibrateController()
        {
            this.Vibrations = new List<TimeSpan>();
        }

        public static VibrateController Default
        {
            get { return defaultController; }
        }

        /// <summary>Each vibration asked for, by its length (read by the phone program).</summary>
        public List<TimeSpan> Vibrations { get; private set; }

        public void Start(TimeSpan duration)
        {
            this.Vibrations.Add(duration);
        }
    }

    public enum CameraType
    {
        Primary
    }

    /// <summary>The camera that feeds the viewfinder.</summary>
    public sealed class PhotoCamera : IDisposable
    {
        public PhotoCamera(CameraType type)
        {
            IsOn = true;
        }

        /// <summary>Whether a camera is running (read by the phone program).</summary>
        public static bool IsOn { get; private set; }

        public void Dispose()
        {
            IsOn = false;
        }
    }
}
