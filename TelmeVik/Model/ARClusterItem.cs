namespace TelmeVik.Model
{
    using System;
    using System.Collections.ObjectModel;
    using System.Device.Location;

    /// <summary>
    /// Aregmented Reality cluster of POI items of interest. POIs geolocated nearby are clustered so they are only rendered as a 3D object that can be expanded to show the
    /// individual POIs
    /// </summary>
    public class ARClusterItem 
    {
        /// <summary>
        /// Gives each cluster a 32-character hex id with no dashes.
        /// </summary>
        public ARClusterItem()
        {
            id = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Gets or sets the vector point of the cluster
        /// </summary>
        public Microsoft.Xna.Framework.Vector3 MKPoint
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the unique identifier of the cluster
        /// </summary>
        public string Id
        {
            get { return this.id; }
        }

        /// <summary>
        /// Gets or sets the y - axis value of the cluster when collided with another object
        /// </summary>
        internal int YBand { get; set; }

        /// <summary>
        /// Gets or sets the horizontal angle (absolute, from 0 to 360) to use to locate the POI cluster in the screen around the user position
        /// In this angle, zero is North
        /// </summary>
        public double Angle
        {
            get
            {
                return this.angle;
            }

            // Stores AngleWithNorth minus the given value, so AngleWithNorth must be set first.
            // Example: AngleWithNorth 30 and value 90 store 300.
            set
            {
                // we need to cast this around so the angle gets orientated to the north instead of 0
                this.angle = this.angleWithNorth - value;

                // Adds 360 only once, so the result falls between 0 and 360 only when both inputs
                // are within 0 to 360.
                if (this.angle < 0)
                {
                    this.angle += 360;
                }
            }
        }

        /// <summary>
        /// Gets or sets the horizontal angle with relation to the current magnetic north as reported by DeviceOrientation sensor. Used to correct
        /// the display angle
        /// </summary>
        public double AngleWithNorth
        {
            get
            {
                return this.angleWithNorth;
            }

            set
            {
                this.angleWithNorth = value;
            }
        }

        /// <summary>
        /// Gets the POIs that belong to the cluster
        /// </summary>
        public Collection<POIItem> POIItems
        {
            get
            {
                return this.poiItems;
            }
        }

        /// <summary>
        /// Gets or sets the Geo coordinates of the POI location (latitude, longitude, altitude)
        /// </summary>
        public GeoCoordinate GeoLocation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the distance in metres to the POI from the user location (Haversine formula)
        /// </summary>
        public int Distance
        {
            get;
            set;
        }
        #region Mthods

        /// <summary>
        /// Duplicates are not checked, so adding the same item twice lists it twice.
        /// </summary>
        public void AddItem(POIItem item)
        {
            this.poiItems.Add(item);
        }

        #endregion

        #region Fields

        private double angle = 0;
        private double angleWithNorth = 0;
        private string id = String.Empty;
        private Collection<POIItem> poiItems = new Collection<POIItem>();
        #endregion
    }   
}
