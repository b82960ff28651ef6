/*
 * Decides whether a GeoCoordinate lies in the area formed by the chinaBox rectangles, less the
 * excludeFromChinaBox rectangles and the polygon held in PointInHK. IsInChina looks for a
 * containing inclusion rectangle with WithinGeoBounds, then returns false if any exclusion
 * rectangle or the polygon also contains the point. All rectangles are BoundingBox values
 * normalized by CreateBoundingBox. BoundingBox can also be read from and written to a four-number
 * comma-separated string.
 */
using System;
using System.Device.Location;
using System.Windows;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Windows.Controls;

namespace CityLensLiveTilesAgent
{
    class ChinaCoordinatesChecker
    {
        /// <summary>
        /// Each GeoCoordinate is (latitude, longitude), and CreateBoundingBox normalizes each pair,
        /// so the order of the two corners does not matter.
        /// </summary>
        private static BoundingBox[] chinaBox = {
                CreateBoundingBox(new GeoCoordinate(49.2204,79.4462), new GeoCoordinate(42.8899,96.33)),
                CreateBoundingBox(new GeoCoordinate(54.1415,109.6872), new GeoCoordinate(39.3742,135.0002)),
                CreateBoundingBox(new GeoCoordinate(42.8899,73.1246), new GeoCoordinate(29.5297,124.143255)),
                CreateBoundingBox(new GeoCoordinate(29.5297,82.9684), new GeoCoordinate(26.7186,97.0352)),
                CreateBoundingBox(new GeoCoordinate(29.5297,97.0253), new GeoCoordinate(20.414096,124.367395)),
                CreateBoundingBox(new GeoCoordinate(20.414096,107.975793), new GeoCoordinate(17.871542,111.744104))
            };

        /// <summary>
        /// A point inside any of these is reported as outside, even when an inclusion rectangle
        /// also holds it.
        /// </summary>
        private static BoundingBox[] excludeFromChinaBox = {
                CreateBoundingBox(new GeoCoordinate(25.398623,119.921265), new GeoCoordinate(21.785006,122.497559)),
                CreateBoundingBox(new GeoCoordinate(22.284000,101.865200), new GeoCoordinate(20.098800,106.665000)),
                CreateBoundingBox(new GeoCoordinate(21.542200,106.452500), new GeoCoordinate(20.487800,108.051000)),
                CreateBoundingBox(new GeoCoordinate(55.817500,109.032300), new GeoCoordinate(50.325700,119.127000)),
                CreateBoundingBox(new GeoCoordinate(55.817500,127.456800), new GeoCoordinate(49.557400,137.022700)),
                CreateBoundingBox(new GeoCoordinate(44.892200,131.266200), new GeoCoordinate(42.569200,137.022700))
            };
        
        /// <summary>
        /// Puts the smaller longitude in TopX, the larger latitude in TopY, the larger longitude in
        /// BottomX and the smaller latitude in BottomY. For the first chinaBox entry that gives
        /// TopX 79.4462, TopY 49.2204, BottomX 96.33 and BottomY 42.8899.
        /// </summary>
        static public BoundingBox CreateBoundingBox(GeoCoordinate a, GeoCoordinate b) 
        {
            return new BoundingBox() {
                TopX = Math.Min(a.Longitude, b.Longitude),
                TopY = Math.Max(a.Latitude, b.Latitude),
                BottomX = Math.Max(a.Longitude, b.Longitude),
                BottomY = Math.Min(a.Latitude, b.Latitude)
            };
        }

        static public bool IsInChina(GeoCoordinate coordinate)
        {
            //work around the Hong Kong border
            //in such case, always return false
            for (int i = 0; i < chinaBox.Length; i++)
            {

                // The search stops at the first inclusion rectangle that holds the point. The
                // exclusion and polygon checks do not depend on which rectangle matched, so
                // overlapping rectangles give the same answer.
                if (WithinGeoBounds(chinaBox[i], coordinate))
                {
                    for (int j = 0; j < excludeFromChinaBox.Length; j++)
                    {

                        if (WithinGeoBounds(excludeFromChinaBox[j], coordinate))
                        {

                            return false;
                        }
                    }

                    // Latitude goes in X and longitude in Y, matching the order of the polygon's
                    // vertices.
                    if (PointInHK(new System.Windows.Point(coordinate.Latitude, coordinate.Longitude)))
                        return false;

                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Even-odd ray test. It walks each edge from the previous vertex to the current one and
        /// flips oddNodes whenever the edge straddles p.X and passes above p in Y, so an odd number
        /// of flips means p is inside.
        /// </summary>
        static private bool PointInHK(System.Windows.Point p)
        {
            // Vertices are (latitude, longitude) pairs. Because the walk starts from the last
            // vertex, the first edge runs from it back to coords[0], which closes the ring.
            var coords = new System.Windows.Point[]{
                new Point(22.42542797,113.87403801),new Point( 22.3296757,113.87408964),new Point( 22.27014651,113.85250356),new Point( 22.26511787,113.8438277),new Point( 22.21429369,113.82277111),new Point( 22.18160268,113.83714615),new Point( 22.14194161,113.89879715),new Point( 22.13674164,113.92315387),new Point( 22.14879256,113.94064581),new Point( 22.14929715,114.23393791),new Point( 22.13862489,114.25920348),new Point( 22.1498408,114.2832939),new Point( 22.1504935,114.60751581),new Point( 22.32363738,114.60833875),new Point( 22.32389395,114.52117366),new Point( 22.41176672,114.52112999),new Point( 22.41179815,114.4881524),new Point( 22.42276688,114.4881524),new Point( 22.4228305,114.47728761),new Point( 22.42838334,114.47736807),new Point( 22.42844051,114.47470439),new Point( 22.46909685,114.45465772),new Point( 22.54462609,114.45487532),new Point( 22.55886636,114.43741431),new Point( 22.56499948,114.33809143),new Point( 22.56160246,114.27997903),new Point( 22.54470471,114.23667778),new Point( 22.54100947,114.23352761),new Point( 22.54093688,114.23026529),new Point( 22.54482877,114.23002993),new Point( 22.54507402,114.22743263),new Point( 22.55069375,114.22380402),new Point( 22.55063985,114.21724912),new Point( 22.55388197,114.20550481),new Point( 22.55364778,114.20142752),new Point( 22.55137822,114.19541879),new Point( 22.55215262,114.18203574),new Point( 22.55601802,114.18194731),new Point( 22.55814116,114.17324974),new Point( 22.55599061,114.16944645),new Point( 22.55871272,114.16643919),new Point( 22.55128115,114.16077839),new Point( 22.55185272,114.1572699),new Point( 22.54439391,114.15502916),new Point( 22.54537384,114.15718138),new Point( 22.53802392,114.15140265),new Point( 22.54052818,114.14317681),new Point( 22.53835039,114.13919658),new Point( 22.53897644,114.13615982),new Point( 22.5365808,114.13058753),new Point( 22.53110927,114.12227327),new Point( 22.5270313,114.12010202),new Point( 22.52689518,114.11464767),new Point( 22.53130498,114.11470659),new Point( 22.53127774,114.10070202),new Point( 22.53386607,114.09696395),new Point( 22.52685084,114.08424642),new Point( 22.52051085,114.09164127),new Point( 22.51169485,114.08176789),new Point( 22.51525867,114.07709531),new Point( 22.51259507,114.06746577),new Point( 22.50786818,114.06303702),new Point( 22.50167831,114.06189934),new Point( 22.49901345,114.0561704),new Point( 22.5048294,114.02894748),new Point( 22.49754838,114.02114628),new Point( 22.49758584,114.01501098),new Point( 22.50726753,114.00119634),new Point( 22.46867473,113.95225257)
            };
            if (coords.Length < 3)
                return false;
            var oddNodes = false;
            var current = new Point(coords[coords.Length - 1].X, coords[coords.Length - 1].Y);
            System.Windows.Point preceding;
            System.Windows.Point following;
            for (var i = 0; i < coords.Length; i++)
            {
                var point = new Point(coords[i].X, coords[i].Y);
                // Orders the edge's two ends by X so the cross-product comparison below has the
                // same meaning whichever way the edge was listed.
                if (point.X > current.X)
                {
                    preceding = current;
                    following = point;
                }
                else
                {
                    preceding = point;
                    following = current;
                }
                // Relational operators bind before ==, so the first part is true when p.X lies in
                // (point.X, current.X] or (current.X, point.X]; the half-open range keeps a shared
                // vertex from being counted by both of its edges. The second part checks that p.Y
                // is below the edge's Y at p.X. For the edge (0,0)-(2,4) and p=(1,1) it tests 1*2
                // < 4*1, which is true, so oddNodes flips.
                if (point.X < p.X == p.X <= current.X && (p.Y - preceding.Y) * (following.X - preceding.X) < (following.Y - preceding.Y) * (p.X - preceding.X))
                    oddNodes = !oddNodes;
                current = point;
            }
            return oddNodes;
        }
        /// <summary>
        /// All four sides are inclusive, so a point lying exactly on a rectangle's edge counts as
        /// inside.
        /// </summary>
        static public bool WithinGeoBounds(BoundingBox bounds, GeoCoordinate point)
        {
            // This branch handles boxes whose TopX exceeds BottomX, accepting a longitude between
            // BottomX and TopX. Boxes from CreateBoundingBox always have TopX at most BottomX and
            // take the else branch.
            if (bounds.TopX > bounds.BottomX)
            {
                if (bounds.TopX >= point.Longitude && bounds.BottomX <= point.Longitude &&
                    bounds.TopY >= point.Latitude && bounds.BottomY <= point.Latitude)
                {
                    return true;
                }
            }
            else
            {
                // For example, (45, 90) against the first chinaBox entry passes 79.4462 <= 90 <=
                // 96.33 and 42.8899 <= 45 <= 49.2204, so the method returns true.
                if (bounds.TopX <= point.Longitude && bounds.BottomX >= point.Longitude &&
                    bounds.TopY >= point.Latitude && bounds.BottomY <= point.Latitude) {
                    return true;
                }
            }
            return false;
        }

    }

    /// <summary>
    /// X holds longitude and Y holds latitude; the fields are public and are set directly by
    /// CreateBoundingBox and Parse.
    /// </summary>
    public class BoundingBox
    {
        public double TopX;

        public double TopY;

        public double BottomX;

        public double BottomY;

        public BoundingBox()
        {
        }

        public BoundingBox(double topX, double topY, double bottomX, double bottomY)
        {
            this.TopX = topX;
            this.TopY = topY;
            this.BottomX = bottomX;
            this.BottomY = bottomY;
        }

        /**
		 * Bounding box string should be following format.
		 * top,left,bottom,right
		 */
        public static BoundingBox Parse(string boundingBox)
        {
            // A null string throws NullReferenceException here, before the try block, and not
            // FormatException.
            string[] coords = boundingBox.Split(',');

            // Parts are read in the order TopY, TopX, BottomY, BottomX, so "10,20,5,30" gives TopY
            // 10, TopX 20, BottomY 5 and BottomX 30.
            if (coords.Length != 4)
            {
                throw new System.FormatException();
            }

            try
            {
                BoundingBox boundingBoxParsed = new BoundingBox();

                boundingBoxParsed.TopY = double.Parse(coords[0], 
                    System.Globalization.CultureInfo.InvariantCulture);
                boundingBoxParsed.TopX = double.Parse(coords[1], 
                    System.Globalization.CultureInfo.InvariantCulture);
                boundingBoxParsed.BottomY= double.Parse(coords[2], 
                    System.Globalization.CultureInfo.InvariantCulture);
                boundingBoxParsed.BottomX= double.Parse(coords[3], 
                    System.Globalization.CultureInfo.InvariantCulture);

                return boundingBoxParsed;
            }
            catch
            {
                // A part that fails to parse is rethrown as a new FormatException without the
                // original exception attached.
                throw new System.FormatException();
            }
        }


        public GeoCoordinate NorthEast
        {
            get
            {
                return new GeoCoordinate(this.TopY, this.TopX);
            }
        }

        public GeoCoordinate SouthWest
        {
            get
            {
                return new GeoCoordinate(this.BottomY, this.BottomX);
            }
        }

        /// <summary>
        /// Returns false only when TopX equals BottomX. TopY and BottomY are not compared, so a box
        /// of zero height still counts as valid.
        /// </summary>
        public bool IsValid()
        {
            if (TopX == BottomX)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes TopY, TopX, BottomY and BottomX in invariant culture, the same order Parse reads,
        /// so Parse accepts the result.
        /// </summary>
        public override string ToString()
        {
            return System.String.Format (
                System.Globalization.CultureInfo.InvariantCulture,
                "{0},{1},{2},{3}",    
                NorthEast.Latitude,
                NorthEast.Longitude,
                SouthWest.Latitude,
                SouthWest.Longitude);
        }

    }
}
