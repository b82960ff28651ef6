using System;
using System.Device.Location;
using Microsoft.Xna.Framework;
namespace TelmeVik.Engine
{
    /// <summary>
    /// Local metric frame: X east and Z north in meters from an origin snapped to whole degrees, Y
    /// up.
    /// </summary>
    class Occlusion3dWorldSpace
    {
        public GeoCoordinate origin = new GeoCoordinate(0.0, 0.0);
        // current viewer position in this world space
        public Vector3 viewer = new Vector3(0.0f, 0.0f, 0.0f);

        public Occlusion3dWorldSpace()
        {
        }

        private Vector3 GetWorldPosition(GeoCoordinate loc, GeoCoordinate worigin)
        {
            Vector3 pos = new Vector3();
            // Only the signs of these deltas are used; the magnitudes come from GetDistanceTo
            // below.
            double deltaLong = worigin.Longitude - loc.Longitude;
            double deltaLat = worigin.Latitude - loc.Latitude;

            int signLong = Math.Sign(deltaLong);
            int signLat = Math.Sign(deltaLat);

            float invX = -(float)signLong;
            float invZ = -(float)signLat;


            GeoCoordinate sPoi = new GeoCoordinate();
            sPoi.Latitude = loc.Latitude;
            // Distances are measured from this.origin, not from worigin; the two agree only
            // because updateWorld passes this.origin.
            sPoi.Longitude = origin.Longitude;
            pos.Z = (float)origin.GetDistanceTo(sPoi) * invZ;

            GeoCoordinate sPoi2 = new GeoCoordinate();
            sPoi2.Longitude = loc.Longitude;
            sPoi2.Latitude = origin.Latitude;
            pos.X = (float)origin.GetDistanceTo(sPoi2) * invX;
            // Fixed eye height in meters; the device's altitude is ignored.
            pos.Y = 1.8f; //height of viewer            
            return pos;
        }

        private static void translateObjects(double deltaOffX, double deltaOffY) { }

        /// <summary>
        /// update the viewer position. a new reference point (min geoloc) is managed by this function
        /// </summary>
        /// <param name="loc">A *new* current geo location of device</param>
        public void updateWorld(GeoCoordinate loc)
        {
            // Casting to int truncates toward zero, so the origin moves only when the device
            // crosses a whole degree: 48.7 gives 48 and -0.3 gives 0.
            double lat = (int)loc.Latitude;
            double lon = (int)loc.Longitude;
            if ((lon != this.origin.Longitude) || (lat != this.origin.Latitude))
            {
                // The shift from the old origin to the new one; the method body is empty.
                translateObjects(this.origin.Longitude - lon, this.origin.Latitude - lat);
                this.origin.Longitude = lon;
                this.origin.Latitude = lat;
            }
            this.viewer = this.GetWorldPosition(loc, this.origin);
        }
    }
}
