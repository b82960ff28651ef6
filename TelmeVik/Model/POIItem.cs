namespace TelmeVik.Model
{
    using System;
    using System.Device.Location;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Encapsulates attributes for Augumented Reality Application to display Point-of-Interests around user in the form of list or camera augumented view
    /// </summary>
    public class POIItem : ARItem
    {
        /// <summary>
        /// Constructor instantiates a POI item with the given name, unique id, geocoordinates, vicinity and rating values
        /// </summary>
        /// <param name="title">title of the POI</param>
        /// <param name="id">POI item unique identifier</param>
        /// <param name="location">POI <see cref="GeoCoordinate"/> 3D coordinates</param>
        /// <param name="Rating">POI user rating from 0 to 5</param>
        public POIItem(string title, string id, GeoCoordinate location, double Rating = 0.0)
        {
            // ClusterId starts empty, which means the item belongs to no cluster yet.
            this.Id = id;
            this.GeoLocation = location;
            this.Title = title;
            this.ClusterId = string.Empty;
            this.Rating = Rating;
            this.AvoidGrouping = false;
            this.IsOccluded = false;
        }

        /// <summary>
        /// Gets or sets the URL to get the POI star icon in the POI star ratings area of the HUD detailed item view (1 of 5)
        /// </summary>
        public string Star1 { get; set; }

        /// <summary>
        /// Gets or sets the URL to get the POI star icon in the POI star ratings area of the HUD detailed item view (2 of 5)
        /// </summary>
        public string Star2 { get; set; }

        /// <summary>
        /// Gets or sets the URL to get the POI star icon in the POI star ratings area of the HUD detailed item view (3 of 5)
        /// </summary>
        public string Star3 { get; set; }

        /// <summary>
        /// Gets or sets the URL to get the POI star icon in the POI star ratings area of the HUD detailed item view (4 of 5)
        /// </summary>
        public string Star4 { get; set; }

        /// <summary>
        /// Gets or sets the URL to get the POI star icon in the POI star ratings area of the HUD detailed item view (5 of 5)
        /// </summary>
        public string Star5 { get; set; }

        /// <summary>
        /// Gets or sets POI User rating ranging from 0 to 5
        /// </summary>
        public double Rating { get; set; }

        /// <summary>
        /// Gets a value indicating whether gets determine ui star pattern in the HUD detailed item view
        /// </summary>
        public bool RatingVisibility
        {
            get
            {
                // Always false, so the star rating area is never shown, whatever Rating holds.
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the content of the POI
        /// </summary>
        public object Content { get; set; }

        /// <summary>
        /// Gets or sets the POI Icon as a file system URI
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Gets or sets the POI country or region. For example: Germany
        /// </summary>
        public string AddrCountryName { get; set; }

        /// <summary>
        /// Gets or sets the country code
        /// </summary>
        public string AddrCountryCode { get; set; }

        /// <summary>
        /// Gets or sets name of the state (land/bundesland)
        /// </summary>
        public string AddrStateName { get; set; }//land/bundesland

        /// <summary>
        /// Gets or sets name of the county (kreis), which is subdivision of state
        /// </summary>
        public string AddrCountyName { get; set; }//kreis 

        /// <summary>
        /// Gets or sets the POI Postal code or ZIP code where applicable. For example: 69115
        /// </summary>
        public string AddrPostalCode { get; set; }//post

        /// <summary>
        /// Gets or sets the POI city name. For example: Heidelberg
        /// </summary>
        public string AddrCityName { get; set; }//stadt

        /// <summary>
        /// Gets or sets the POI district sub-division of a city. For example: Neuenheim
        /// </summary>
        public string AddrDistrictName { get; set; }//ortsteil

        /// <summary>
        /// Gets or sets the POI street name
        /// </summary>
        public string AddrStreetName { get; set; }//strBase

        /// <summary>
        /// Gets or sets the POI street number
        /// </summary>
        public string AddrHouseNumber { get; set; }//numF

        /// <summary>
        /// Gets or sets the alphabetic part of the POI house number
        /// </summary>
        public string AddrHouseAlpha { get; set; }

        /// <summary>
        /// Gets or sets the POI township. For example: Shimoda
        /// </summary>
        public string AddrTownshipName { get; set; }

        /// <summary>
        /// Gets or sets the POI complete address in a calendar speach
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the POI primary phone number
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Gets or sets the POI primary email address
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets POI Category ID
        /// </summary>
        public string CategoryId { get; set; }

        /// <summary>
        /// Gets or sets identifier of the cluster in which the POI is being contained
        /// </summary>
        internal string ClusterId { get; set; }

        /// <summary>
        /// Gets a world space coordinate on our altitude independent zero-ranged cartographical space given
        /// </summary>
        /// <param name="point">Point to be checked if is out of bounds</param>
        /// <returns>Closest valid coordinate if given was out of bounds, the same given otherwise</returns>
        internal static Vector3 ClosestPointOnWorldSpace(Vector3 point)
        {
            // World coordinates are clamped to these fixed bounds; the latitude range is not
            // symmetric, unlike the longitude range.
            float MINLONGITUDE = -11447210.0f;
            float MAXLONGITUDE = 11447210.0f;
            float MINLATITUDE = -11597780.0f;
            float MAXLATITUDE = 10830470f;

            // Z is always zeroed, which keeps the world space altitude independent.
            return new Vector3()
            {
                X = point.X < MINLONGITUDE ? MINLONGITUDE : (point.X > MAXLONGITUDE ? MAXLONGITUDE : point.X),
                Y = point.Y < MINLATITUDE ? MINLATITUDE : (point.Y > MAXLATITUDE ? MAXLATITUDE : point.Y),
                Z = 0
            };
        }

        /// <summary>
        /// Gets or sets a horizontal coordinate used when calculating our shift across Y axis
        /// </summary>
        internal double ShiftX { get; set; }

        /// <summary>
        /// Moves the POI horizontally around the digital compass area by a given angle
        /// </summary>
        /// <param name="angle">Angle of movement to be added (can be negative)</param>
        internal void MovePOIHorizontally(float angle)
        {
            // The azimuth is normalized before being converted to radians, so it stays within 0 to
            // 360 for steps under one full turn.
            Azimuth = Canonical_Angle(Azimuth + angle);
            double radians = MathHelper.ToRadians(Azimuth);
            // 0 degrees points along +Y and 90 along +X. Example: Distance 100 at azimuth 90 gives
            // X 100 and Y 0.
            worldLocation.X = Distance * (float)Math.Sin(radians);
            worldLocation.Z = 0.0f;
            worldLocation.Y = Distance * (float)Math.Cos(radians);
            // Clamped so very distant items stay inside the world bounds.
            worldLocation = ClosestPointOnWorldSpace(worldLocation);
        }

        /// <summary>
        /// Wraps by a single 360, so only inputs between -360 and 720 land in 0 to 360; 360 itself
        /// is kept as it is.
        /// </summary>
        public float Canonical_Angle(float angle)
        {
            if (angle < 0f)
            {
                angle += 360f;
            }
            if (angle > 360f)
            {
                angle -= 360f;
            }
            return angle;
        }
    }
}
