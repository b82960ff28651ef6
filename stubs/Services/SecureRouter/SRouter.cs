// Stand-in for SecureRouter, a closed outside library that shifts a GPS position into the
// coordinates used on maps in China. Plain: it hands the point back unshifted.
namespace SecureRouter
{
    /// <summary>A position given back by the router.</summary>
    public class geopt
    {
        internal double lat;
        internal double lon;

        public double getLat()
        {
            return this.lat;
        }

        public double getLon()
        {
            return this.lon;
        }
    }

    /// <summary>The position shifter.</summary>
    public class SRouter
    {
        /// <summary>Writes the position into result, unshifted, and returns 0 (success).</summary>
        public int adjustPos(double lat, double lon, double alt, int mode, geopt result)
        {
            result.lat = lat;
            result.lon = lon;
            return 0;
        }
    }
}
