// Stand-in for the phone's location API (System.Device.Location): coordinates with a real
// great-circle distance, and a watcher that reports the fixes the host (the phone program or a
// test) gives through GeoCoordinateWatcher.ReportPosition to every started watcher; the location
// service is on unless the host switches it off (GeoCoordinateWatcher.SwitchService).
namespace System.Device.Location
{
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>A geographic location: latitude and longitude in degrees; NaN when unknown.</summary>
    public class GeoCoordinate : IEquatable<GeoCoordinate>
    {
        private const double EarthRadius = 6371000;

        public GeoCoordinate() : this(double.NaN, double.NaN) { }
        public GeoCoordinate(double latitude, double longitude) : this(latitude, longitude, double.NaN) { }
        public GeoCoordinate(double latitude, double longitude, double altitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.Altitude = altitude;
            this.HorizontalAccuracy = double.NaN;
        }

        /// <summary>A new coordinate of unknown latitude and longitude.</summary>
        public static GeoCoordinate Unknown
        {
            get { return new GeoCoordinate(); }
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }

        /// <summary>Accuracy of the fix in metres; NaN when not known.</summary>
        public double HorizontalAccuracy { get; set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(this.Latitude) || double.IsNaN(this.Longitude); }
        }

        /// <summary>The great-circle (haversine) distance in metres; NaN when either is unknown.</summary>
        public double GetDistanceTo(GeoCoordinate other)
        {
            double dLat = (other.Latitude - this.Latitude) * Math.PI / 180;
            double dLon = (other.Longitude - this.Longitude) * Math.PI / 180;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(this.Latitude * Math.PI / 180) * Math.Cos(other.Latitude * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        public bool Equals(GeoCoordinate other)
        {
            return !ReferenceEquals(other, null) && this.Latitude.Equals(other.Latitude) && this.Longitude.Equals(other.Longitude);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as GeoCoordinate);
        }

        public override int GetHashCode()
        {
            return this.Latitude.GetHashCode() ^ this.Longitude.GetHashCode();
        }

        public static bool operator ==(GeoCoordinate left, GeoCoordinate right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(GeoCoordinate left, GeoCoordinate right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return this.IsUnknown ? "Unknown" : this.Latitude.ToString(CultureInfo.InvariantCulture) + ", " + this.Longitude.ToString(CultureInfo.InvariantCulture);
        }
    }

    public enum GeoPositionAccuracy
    {
        Default,
        High
    }

    public enum GeoPositionPermission
    {
        Unknown,
        Granted,
        Denied
    }

    /// <summary>A location and when it was taken.</summary>
    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T position)
        {
            this.Timestamp = timestamp;
            this.Location = position;
        }

        public DateTimeOffset Timestamp { get; set; }
        public T Location { get; set; }
    }

    /// <summary>The new position of a PositionChanged event.</summary>
    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            this.Position = position;
        }

        public GeoPosition<T> Position { get; private set; }
    }

    /// <summary>
    /// The location service. A started watcher knows the host's last fix and gets each new one,
    /// raised on the host's calling thread (the location service's thread).
    /// </summary>
    public class GeoCoordinateWatcher
    {
        private static readonly List<GeoCoordinateWatcher> started = new List<GeoCoordinateWatcher>();
        private static GeoPosition<GeoCoordinate> lastFix = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);
        private static bool serviceOff;

        public GeoCoordinateWatcher() : this(GeoPositionAccuracy.Default) { }
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            this.Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);
        }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        /// <summary>Location is allowed on the stand-in phone unless its location service is off.</summary>
        public GeoPositionPermission Permission
        {
            get { return serviceOff ? GeoPositionPermission.Denied : GeoPositionPermission.Granted; }
        }

        public GeoPosition<GeoCoordinate> Position { get; private set; }

        public void Start()
        {
            lock (started)
            {
                this.Position = lastFix;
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

        /// <summary>Host entry point: the phone's location service switched on or off.</summary>
        public static void SwitchService(bool on)
        {
            serviceOff = !on;
        }

        /// <summary>Host entry point: a GPS fix, given to every started watcher.</summary>
        public static void ReportPosition(double latitude, double longitude, double accuracy)
        {
            GeoCoordinate location = new GeoCoordinate(latitude, longitude) { HorizontalAccuracy = accuracy };
            GeoCoordinateWatcher[] watchers;
            lock (started)
            {
                lastFix = new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, location);
                watchers = started.ToArray();
            }

            foreach (GeoCoordinateWatcher watcher in watchers)
            {
                watcher.Position = lastFix;
                if (watcher.PositionChanged != null)
                {
                    watcher.PositionChanged(watcher, new GeoPositionChangedEventArgs<GeoCoordinate>(lastFix));
                }
            }
        }
    }
}
