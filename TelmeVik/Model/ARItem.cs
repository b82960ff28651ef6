using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Device.Location;
using Microsoft.Xna.Framework;
using TelmeVik.Engine;

namespace TelmeVik.Model
{
    /// <summary>
    /// ARItem contains all relevant fields for visualizing data in AR.
    /// </summary>
    public class ARItem : INotifyPropertyChanged
    {
        private string id = string.Empty;
        private string title = string.Empty;

        private int distance = 0;
        private GeoCoordinate geoLocation = GeoCoordinate.Unknown;
        protected Vector3 worldLocation = Vector3.Zero;
        private float azimuth = 0f;

        private float bearing = 0f;

        /// <summary>
        /// Captured once, from the culture current when the type is first used. N formatting adds
        /// two decimals, so removing this suffix turns "123.00" into "123" for whole numbers.
        /// </summary>
        private static string doubleZero = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + "00";


        /// <summary>
        /// Unique identifier.
        /// </summary>
        public string Id
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    id = value;
                    this.NotifyPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Title. Note that no client-side clipping (ie. "...") for String Titles is performed. 
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    this.NotifyPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Distance in meters between this ARItem and the user.
        /// </summary>
        public int Distance
        {
            get
            {
                return distance;
            }
            set
            {
                distance = value;

                // Always raises a notification, even when the value is unchanged. The notification
                // runs later on the UI thread, so the setter may be called from any thread. Only
                // DistanceText is announced, not Distance.
                Deployment.Current.Dispatcher.BeginInvoke(() => NotifyPropertyChanged("DistanceText"));
            }
        }

        /// <summary>
        /// String version of distance in the user's currently defined distance units.
        /// </summary>
        public string DistanceText
        {
            get
            {
                string distance = string.Empty;

                // The unit is read on every get. Changing it does not raise DistanceText here.
                if (TelmeVik.Engine.AREngine.DefaultInstance.DistanceUnit == ARDistanceUnit.Metric)
                {
                    if (Distance < 1000)
                    {
                        distance = Distance.ToString(CultureInfo.CurrentCulture) +  CityLens.I18N.StringResources.wp_ARSDK_MetersAbbreviation;
                    }
                    else if (Distance >= 100000)
                    {
                        int d = Distance / 1000;
                        // Integer division truncates. For example, 123456 m becomes "123" km, with
                        // group separators from the culture.
                        distance = d.ToString("N", CultureInfo.CurrentCulture).Replace(doubleZero, "") + CityLens.I18N.StringResources.wp_ARSDK_KilometersAbbreviation;
                    }
                    else
                    {
                        // Two decimals are kept. For example, 2500 m gives "2.50" km.
                        double d = Distance / 1000.0;
                        distance = d.ToString("N", CultureInfo.CurrentCulture) +  CityLens.I18N.StringResources.wp_ARSDK_KilometersAbbreviation;
                    }
                }
                else
                {
                    // Meters are converted to yards, but the 100 km tier below still tests meters.
                    double d = Distance * 1.0936;

                    if (d < 1000)
                    {
                        d = Math.Round(d);
                        distance = d.ToString(CultureInfo.CurrentCulture) + CityLens.I18N.StringResources.wp_ARSDK_YardsAbbreviation;
                    }
                    else if (Distance >= 100000)
                    {
                        // 0.6214 miles per km, truncated. For example, 150000 m gives 93.21, which
                        // becomes "93" miles.
                        int mil = (int)((Distance * 0.6214) / 1000.0);
                        distance = mil.ToString("N", CultureInfo.CurrentCulture).Replace(doubleZero, "") +  CityLens.I18N.StringResources.wp_ARSDK_MilesAbbreviation;
                    }
                    else
                    {
                        distance = ((Distance / 1000.0) * 0.6214).ToString("N", CultureInfo.CurrentCulture) + CityLens.I18N.StringResources.wp_ARSDK_MilesAbbreviation;
                    }
                }

                return distance;
            }
        }

        /// <summary>
        /// Geodetic Azimuth in degrees from current latitude, longitude
        /// </summary>
        public float Azimuth
        {
            get
            {
                return azimuth;
            }

            set
            {
                azimuth = value;
                this.NotifyPropertyChanged("Azimuth");
            }
        }

        /// <summary>
        /// 2D (x,y) Heading to this ARItem. Also used in Range Culling to
        /// avoid a call to .Normalize() saving some floating point calculations.
        /// </summary>
        public float Heading2D { get; internal set; }
        /// <summary>
        /// The angular offset from DevicePose.TrueValues.Heading value in 2D. This
        /// is used to determine left/right position on the AR Overlay.
        /// </summary>
        public float Bearing
        {
            get
            {
                return bearing;
            }

            internal set
            {
                // The value is the device heading. Azimuth must already be current. Azimuth is in
                // [0,360], so a single +360 brings the result into [0,360). For example, azimuth
                // 10 and heading 350 give -340, which becomes 20.
                bearing = Azimuth - value;

                if (bearing < 0)
                {
                    bearing = bearing + 360;
                }

                Deployment.Current.Dispatcher.BeginInvoke(() => NotifyPropertyChanged("Bearing"));
            }
        }

        /// <summary>
        /// Similar to Altitude, but N * Y-MARGIN with reference to the user's
        /// height from ground.
        /// </summary>
        internal int YBand { get; set; }

        /// <summary>
        /// If the supplied ARItem was occluded by terrain.
        /// </summary>
        public bool IsOccluded { get; set; }

        /// <summary>
        /// If the supplied ARItem will avoid clustering with other items.
        /// </summary>
        public bool AvoidGrouping { get; set; }

        /// <summary>
        /// Geodetic location (Latitude, Longitude, Altitude) of this ARItem.
        /// </summary>
        public GeoCoordinate GeoLocation
        {
            get
            {
                return geoLocation;
            }

            set
            {
                if (geoLocation != value)
                {
                    geoLocation = value;
                    this.NotifyPropertyChanged("GeoLocation");
                }
            }
        }

        /// <summary>
        /// World space location (X, Y, Z) of this ARItem.
        /// </summary>
        public Vector3 WorldLocation
        {
            get
            {
                return worldLocation;
            }

            set
            {
                if (worldLocation != value)
                {
                    worldLocation = value;
                    this.NotifyPropertyChanged("WorldLocation");
                }
            }
        }

        /// <summary>
        /// Event to signal mutations to member state.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify listeners of mutation to given property. Call this on any
        /// internal state mutations to ensure MVVM references are correctly notified.
        /// </summary>
        /// <param name="propertyName">Name of the property which was changed.</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            // Copied to a local so that an unsubscribe between the null check and the call cannot
            // leave a null handler.
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Calculate world locaton of this item based on equirectangular projection
        /// </summary>
        /// <param name="deviceLocation">GeoCoodinate of the device</param>
        /// <returns>World co-ordinates</returns>
        internal Vector3 GetWorldLocation(GeoCoordinate deviceLocation)
        {
            // Calculate metric scale factor.
            double lat = deviceLocation.Latitude * Math.PI / 180.0;
            double lon = deviceLocation.Longitude * Math.PI / 180.0;

            // Prime vertical radius of the WGS84 ellipsoid: a / sqrt(1 - e² sin² lat), with a =
            // 6378137 and e² = 0.00669437999014.
            double b = 6378137 / Math.Sqrt(1 - 0.00669437999014 * Math.Pow(Math.Sin(lat), 2));
            Vector3 pt = new Vector3();

            // [originLatScaleFactor] is X meters in [ItemGeo.Latitude].
            double originLatScaleFactor = ((111132.954 - 559.822 * Math.Cos(2 * lat) + 1.175 * Math.Cos(4 * lat))) / Math.PI * 180;

            // [originLonScaleFactor] is X meters in [ItemGeo.Longitude].
            double originLonScaleFactor = Math.Cos(lat) * b;

            // The latitude series gives meters per degree. Multiplying by 180/π converts it to
            // meters per radian, which matches these radian differences.
            double itemLat = this.GeoLocation.Latitude * Math.PI / 180.0;
            double itemLon = this.GeoLocation.Longitude * Math.PI / 180.0;

            // X grows as the item lies further west of the device, and Y grows as it lies further
            // south. Atan2(X, Y) in UpdateAzimuth therefore gives 180 for an item due north.
            pt.X = (float)((lon - itemLon) * originLonScaleFactor);
            pt.Y = (float)-((itemLat - lat) * originLatScaleFactor);

            // Only exact coincidence is caught. The replacement components come from GetDistanceTo
            // over a 0.00005 degree offset, so both are small and positive.
            if (pt.X == 0 && pt.Y == 0)
            {
                //Fixing IllegalArgument in CreateLookAt when Y,X == 0
                //when GeoCoordinate => input (latDev,lonDev)(latAR,lonAR) - (pt.X,pt.Y)(0,0)
                double delta = 0.00005;

                pt.Y = (float)deviceLocation.GetDistanceTo(new GeoCoordinate(GeoLocation.Latitude + delta, deviceLocation.Longitude));
                pt.X = (float)deviceLocation.GetDistanceTo(new GeoCoordinate(deviceLocation.Latitude, GeoLocation.Longitude + delta));
            }
            pt.Z = 0.0f;

            return pt;
        }

        internal void UpdateAzimuth(GeoCoordinate fromLocation)
        {

            worldLocation = GetWorldLocation(fromLocation);
            // Writes the fields directly, so no PropertyChanged is raised for WorldLocation or
            // Azimuth. The world location must be computed first because Heading2D reads it.
            // Azimuth: 0 is north and 90 is east; a degree of longitude is cos(latitude) of one of latitude.
            azimuth = Canonical_Angle(MathHelper.ToDegrees((float)Math.Atan2((GeoLocation.Longitude - fromLocation.Longitude) * Math.Cos(fromLocation.Latitude * Math.PI / 180.0), GeoLocation.Latitude - fromLocation.Latitude)));
            Heading2D = Canonical_Angle(MathHelper.ToDegrees((float)Math.Atan2(worldLocation.X, worldLocation.Y)));
        }
        /// <summary>
        /// Inputs come from Atan2 in degrees, so they are in [-180,180]. One adjustment maps them
        /// into [0,360]. For example, -90 becomes 270.
        /// </summary>
        private float Canonical_Angle(float angle)
        {
            if (angle < 0)
            {
                angle = angle + 360;
            }

            if (angle > 360)
            {
                angle = angle - 360;
            }

            return angle;
        }

    }
}
