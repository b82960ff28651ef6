// Stand-in for the phone's sensors (Microsoft.Devices.Sensors): Motion and Compass report the
// readings that the host (the phone program or a test) gives through Motion.Report and
// Compass.Report to every started instance, on the host's calling thread (the sensor's thread).
namespace Microsoft.Devices.Sensors
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;

    /// <summary>A new reading of a CurrentValueChanged event.</summary>
    public class SensorReadingEventArgs<T> : EventArgs
    {
        public T SensorReading { get; set; }
    }

    /// <summary>A sensor: started instances get each reading the host reports.</summary>
    public abstract class SensorBase<TSensorReading>
    {
        private static readonly List<SensorBase<TSensorReading>> started = new List<SensorBase<TSensorReading>>();

        public event EventHandler<SensorReadingEventArgs<TSensorReading>> CurrentValueChanged;

        public TimeSpan TimeBetweenUpdates { get; set; }

        public void Start()
        {
            lock (started)
            {
                started.Remove(this);
                started.Add(this);
            }
        }

        public void Stop()
        {
            lock (started)
            {
                started.Remove(this);
            }
        }

        /// <summary>Gives the reading to every started instance.</summary>
        protected static void Deliver(TSensorReading reading)
        {
            SensorBase<TSensorReading>[] sensors;
            lock (started)
            {
                sensors = started.ToArray();
            }

            foreach (SensorBase<TSensorReading> sensor in sensors)
            {
                if (sensor.CurrentValueChanged != null)
                {
                    sensor.CurrentValueChanged(sensor, new SensorReadingEventArgs<TSensorReading> { SensorReading = reading });
                }
            }
        }
    }

    /// <summary>The attitude of the device: angles in radians and their rotation matrix.</summary>
    public struct AttitudeReading
    {
        public float Pitch { get; set; }
        public float Roll { get; set; }
        public float Yaw { get; set; }
        public Matrix RotationMatrix { get; set; }
    }

    public struct MotionReading
    {
        public AttitudeReading Attitude { get; set; }
    }

    /// <summary>The combined motion sensor.</summary>
    public sealed class Motion : SensorBase<MotionReading>
    {
        /// <summary>
        /// Host entry point: the attitude of the landscape screen in degrees (pitch 0 lying flat,
        /// 90 held upright; roll about the line of sight; yaw about the vertical).
        /// </summary>
        public static void Report(float pitch, float roll, float yaw)
        {
            AttitudeReading attitude = new AttitudeReading
            {
                Pitch = MathHelper.ToRadians(pitch),
                Roll = MathHelper.ToRadians(roll),
                Yaw = MathHelper.ToRadians(yaw)
            };
            attitude.RotationMatrix = Matrix.CreateFromYawPitchRoll(attitude.Yaw, attitude.Pitch, attitude.Roll);
            Deliver(new MotionReading { Attitude = attitude });
        }
    }

    public struct CompassReading
    {
        public double TrueHeading { get; set; }
        public double MagneticHeading { get; set; }
        public double HeadingAccuracy { get; set; }
    }

    /// <summary>The compass.</summary>
    public sealed class Compass : SensorBase<CompassReading>
    {
        /// <summary>
        /// Host entry point: the heading (degrees clockwise from north) of the landscape screen's
        /// line of sight and its accuracy in degrees.
        /// </summary>
        public static void Report(double heading, double accuracy)
        {
            Deliver(new CompassReading { TrueHeading = heading, MagneticHeading = heading, HeadingAccuracy = accuracy });
        }
    }
}

namespace Microsoft.Phone.Controls
{
    /// <summary>How the device is held (kept here with the sensors: the AR engine reports it).</summary>
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }
}
