using System;
using System.Text;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Device.Location;
using System.Globalization;
using TelmeVik.Model;

namespace TelmeVik.Engine
{
    /// <summary>
    /// Static helpers for the square-tile map grid: latitude/longitude to pixel, tile and QuadKey,
    /// plus building download URLs keyed by tile id.
    /// </summary>
    internal static class BingMapsTileSystem
    {
        /// <summary>
        /// Equatorial radius in meters; ground resolution and tile size in meters scale with it.
        /// </summary>
        private const double EarthRadius = 6378137;
        /// <summary>
        /// Latitude limit of the square Mercator map; the projection's log term diverges at plus or
        /// minus 90, so inputs are clipped here first.
        /// </summary>
        private const double MinLatitude = -85.05112878;
        private const double MaxLatitude = 85.05112878;
        private const double MinLongitude = -180;
        private const double MaxLongitude = 180;

        /// <summary>
        /// Returns "" when no package URL is configured, so callers must handle an empty result.
        /// Every character of the tile id becomes a path segment: "120" gives "/1/2/0", and that
        /// text fills the {0} slot of the configured format string.
        /// </summary>
        public static string getBuildingPackageURL(string tileId)
        {
            String url = ARSettings.DefaultInstance.JVBaseUrlPackageNew;
            if (String.IsNullOrEmpty(url))
            {
                return "";
            }

            // A null tileId throws here; an empty one yields an empty path part.
            char[] chars = tileId.ToCharArray();
            StringBuilder sb = new StringBuilder(chars.Length * 2);
            for (int i = 0; i < chars.Length; i++)
            {
                sb.Append("/").Append(chars[i]);
            }

            return String.Format(CultureInfo.InvariantCulture, url, sb.ToString());
        }

        /// <summary>
        /// Built the same way as the package URL but from the index setting; the two methods must
        /// stay in step if the path layout changes.
        /// </summary>
        public static string getBuildingIndexURL(string tileId)
        {
            String url = ARSettings.DefaultInstance.JVBaseUrlIndex;
            if (String.IsNullOrEmpty(url))
            {
                return "";
            }

            char[] chars = tileId.ToCharArray();
            StringBuilder sb = new StringBuilder(chars.Length * 2);
            for (int i = 0; i < chars.Length; i++)
            {
                sb.Append("/").Append(chars[i]);
            }

            return String.Format(CultureInfo.InvariantCulture, url , sb.ToString());
        }

        /// <summary>
        /// Clamps n into [minValue, maxValue]; a NaN input stays NaN because Math.Max and Math.Min
        /// pass it through.
        /// </summary>
        private static double Clip(double n, double minValue, double maxValue)
        {
            return Math.Min(Math.Max(n, minValue), maxValue);
        }

        /// <summary>
        /// Determines the map width and height (in pixels) at a specified level
        /// of detail.
        /// </summary>
        /// <param name="levelOfDetail">Level of detail, from 1 (lowest detail)
        /// to 23 (highest detail).</param>
        /// <returns>The map width and height in pixels.</returns>
        public static uint MapSize(int levelOfDetail)
        {
            // 256 pixels per tile side, doubled per level: level 1 gives 512 and level 17 gives
            // 33,554,432. A level above 23 overflows the uint shift.
            return (uint)256 << levelOfDetail;
        }

        /// <summary>
        /// Determines the ground resolution (in meters per pixel) at a specified
        /// latitude and level of detail.
        /// </summary>
        /// <param name="latitude">Latitude (in degrees) at which to measure the
        /// ground resolution.</param>
        /// <param name="levelOfDetail">Level of detail, from 1 (lowest detail)
        /// to 23 (highest detail).</param>
        /// <returns>The ground resolution, in meters per pixel.</returns>
        public static double GroundResolution(double latitude, int levelOfDetail)
        {
            latitude = Clip(latitude, MinLatitude, MaxLatitude);
            // Dividing by 180 converts degrees to radians. At the equator and level
            // 17 the result is about 40,075,017 / 33,554,432, roughly 1.19 m per pixel, and it
            // shrinks with the cosine of latitude.
            return Math.Cos(latitude * Math.PI / 180) * 2 * Math.PI * EarthRadius / BingMapsTileSystem.MapSize(levelOfDetail);
        }

        /// <summary>
        /// Determines the map scale at a specified latitude, level of detail,
        /// and screen resolution.
        /// </summary>
        /// <param name="latitude">Latitude (in degrees) at which to measure the
        /// map scale.</param>
        /// <param name="levelOfDetail">Level of detail, from 1 (lowest detail)
        /// to 23 (highest detail).</param>
        /// <param name="screenDpi">Resolution of the screen, in dots per inch.</param>
        /// <returns>The map scale, expressed as the denominator N of the ratio 1 : N.</returns>
        public static double MapScale(double latitude, int levelOfDetail, int screenDpi)
        {
            // 0.0254 meters per inch turns meters per pixel into the scale denominator for the
            // given screen dpi.
            return BingMapsTileSystem.GroundResolution(latitude, levelOfDetail) * screenDpi / 0.0254;
        }

        /// <summary>
        /// Converts a point from latitude/longitude WGS-84 coordinates (in degrees)
        /// into pixel XY coordinates at a specified level of detail.
        /// </summary>
        /// <param name="latitude">Latitude of the point, in degrees.</param>
        /// <param name="longitude">Longitude of the point, in degrees.</param>
        /// <param name="levelOfDetail">Level of detail, from 1 (lowest detail)
        /// to 23 (highest detail).</param>
        /// <param name="pixelX">Output parameter receiving the X coordinate in pixels.</param>
        /// <param name="pixelY">Output parameter receiving the Y coordinate in pixels.</param>
        public static void LatLongToPixelXY(double latitude, double longitude, int levelOfDetail, out int pixelX, out int pixelY)
        {
            latitude = Clip(latitude, MinLatitude, MaxLatitude);
            longitude = Clip(longitude, MinLongitude, MaxLongitude);

            // Longitude -180..180 maps to x in 0..1.
            double x = (longitude + 180) / 360;
            double sinLatitude = Math.Sin(latitude * Math.PI / 180);
            // Mercator y: 0.5 at the equator, going toward 0 in the north and 1 in the south.
            double y = 0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI);

            uint mapSize = BingMapsTileSystem.MapSize(levelOfDetail);
            // Adding 0.5 rounds to the nearest pixel. The clip to mapSize - 1 keeps longitude 180
            // and the clipped latitude limits inside the last pixel, so tile indices never reach
            // 2^level.
            pixelX = (int)Clip(x * mapSize + 0.5, 0, mapSize - 1);
            pixelY = (int)Clip(y * mapSize + 0.5, 0, mapSize - 1);
        }

        /// <summary>
        /// Converts a pixel from pixel XY coordinates at a specified level of detail
        /// into latitude/longitude WGS-84 coordinates (in degrees).
        /// </summary>
        /// <param name="pixelX">X coordinate of the point, in pixels.</param>
        /// <param name="pixelY">Y coordinates of the point, in pixels.</param>
        /// <param name="levelOfDetail">Level of detail, from 1 (lowest detail)
        /// to 23 (highest detail).</param>
        /// <param name="latitude">Output parameter receiving the latitude in degrees.</param>
        /// <param name="longitude">Output parameter receiving the longitude in degrees.</param>
        public static void PixelXYToLatLong(int pixelX, int pixelY, int levelOfDetail, out double latitude, out double longitude)
        {
            double mapSize = BingMapsTileSystem.MapSize(levelOfDetail);
            // x and y are recentred to -0.5..0.5, and y is flipped so north is positive.
            double x = (Clip(pixelX, 0, mapSize - 1) / mapSize) - 0.5;
            double y = 0.5 - (Clip(pixelY, 0, mapSize - 1) / mapSize);

            latitude = 90 - 360 * Math.Atan(Math.Exp(-y * 2 * Math.PI)) / Math.PI;
            longitude = 360 * x;
        }

        /// <summary>
        /// Converts pixel XY coordinates into tile XY coordinates of the tile containing
        /// the specified pixel.
        /// </summary>
        /// <param name="pixelX">Pixel X coordinate.</param>
        /// <param name="pixelY">Pixel Y coordinate.</param>
        /// <param name="tileX">Output parameter receiving the tile X coordinate.</param>
        /// <param name="tileY">Output parameter receiving the tile Y coordinate.</param>
        public static void PixelXYToTileXY(int pixelX, int pixelY, out int tileX, out int tileY)
        {
            // Integer division floors only for non-negative pixels; LatLongToPixelXY never
            // produces negatives.
            tileX = pixelX / 256;
            tileY = pixelY / 256;
        }

        /// <summary>
        /// Converts tile XY coordinates into pixel XY coordinates of the upper-left pixel
        /// of the specified tile.
        /// </summary>
        /// <param name="tileX">Tile X coordinate.</param>
        /// <param name="tileY">Tile Y coordinate.</param>
        /// <param name="pixelX">Output parameter receiving the pixel X coordinate.</param>
        /// <param name="pixelY">Output parameter receiving the pixel Y coordinate.</param>
        public static void TileXYToPixelXY(int tileX, int tileY, out int pixelX, out int pixelY)
        {
            pixelX = tileX * 256;
            pixelY = tileY * 256;
        }

        /// <summary>
        /// Converts tile XY coordinates into a QuadKey at a specified level of detail.
        /// </summary>
        /// <param name="tileX">Tile X coordinate.</param>
        /// <param name="tileY">Tile Y coordinate.</param>
        /// <param name="levelOfDetail">Level of detail, from 1 (lowest detail)
        /// to 23 (highest detail).</param>
        /// <returns>A string containing the QuadKey.</returns>
        public static string TileXYToQuadKey(int tileX, int tileY, int levelOfDetail)
        {
            StringBuilder quadKey = new StringBuilder();
            // One digit per level, most significant level first. Each digit is x bit + 2 * y bit,
            // so tile (3, 1) at level 2 gives "31".
            for (int i = levelOfDetail; i > 0; i--)
            {
                char digit = '0';
                int mask = 1 << (i - 1);
                if ((tileX & mask) != 0)
                {
                    digit++;
                }
                if ((tileY & mask) != 0)
                {
                    digit++;
                    digit++;
                }
                quadKey.Append(digit);
            }
            return quadKey.ToString();
        }

        /// <summary>
        /// Converts a QuadKey into tile XY coordinates.
        /// </summary>
        /// <param name="quadKey">QuadKey of the tile.</param>
        /// <param name="tileX">Output parameter receiving the tile X coordinate.</param>
        /// <param name="tileY">Output parameter receiving the tile Y coordinate.</param>
        /// <param name="levelOfDetail">Output parameter receiving the level of detail.</param>
        public static void QuadKeyToTileXY(string quadKey, out int tileX, out int tileY, out int levelOfDetail)
        {
            tileX = tileY = 0;
            // The key length is the level of detail; an empty key gives tile (0, 0) at level 0.
            levelOfDetail = quadKey.Length;
            int i;
            for (i = levelOfDetail; i > 0; i--)
            {
                int mask = 1 << (i - 1);
                switch (quadKey[levelOfDetail - i])
                {
                    case '0':
                        break;

                    case '1':
                        tileX |= mask;
                        break;

                    case '2':
                        tileY |= mask;
                        break;

                    case '3':
                        tileX |= mask;
                        tileY |= mask;
                        break;

                    default:
                        // Any character other than 0 to 3 throws, so tile ids passed in must be
                        // valid QuadKeys.
                        throw new ArgumentOutOfRangeException("quadKey");
                }
            }
        }

        public static string LatLongToQuadKey(double latitude, double longitude, int levelOfDetail)
        {
            int pixelX, pixelY;

            LatLongToPixelXY(latitude, longitude, levelOfDetail, out pixelX, out pixelY);

            int tileX, tileY;

            PixelXYToTileXY(pixelX, pixelY, out tileX, out tileY);

            return TileXYToQuadKey(tileX, tileY, levelOfDetail);
        }
    }

    /// <summary>
    /// Maps coordinates to tile ids at a fixed level 17; every tile id in the system must use that
    /// same level for distances to be comparable.
    /// </summary>
    internal class BingMapsBuildingResourceLocator
    {
        // http://msdn.microsoft.com/en-us/library/ff701713.aspx
        const int levelOfDetail = 17;

        /// <summary>
        /// Always returns 0 regardless of the coordinate.
        /// </summary>
        public static int getAreaId(GeoCoordinate coordinate)
        {
            // for now, everything is in the same huge tile (unbounded)
            return 0;
        }

        public static TileId generateCellId(GeoCoordinate loc)
        {
            string cellId = BingMapsTileSystem.LatLongToQuadKey(loc.Latitude, loc.Longitude, levelOfDetail);
            return new TileId(cellId);
        }
        
        public static TileId getCellId(int iTileX, int iTileY)
        {
            string cellId = BingMapsTileSystem.TileXYToQuadKey(iTileX, iTileY, levelOfDetail);
            return new TileId(cellId);
        }

        public static TileId getCellId(double lat, double lon)
        {
            string cellId = BingMapsTileSystem.LatLongToQuadKey(lat, lon, levelOfDetail);
            return new TileId(cellId);
        }

        /// <summary>
        /// Squared Euclidean distance in tile units, e.g. tiles (10, 5) and (13, 9) give 9 + 16 =
        /// 25. Both ids must be valid QuadKeys of equal level, otherwise the coordinates mean
        /// different grids.
        /// </summary>
        public static int getSquareDistByCellId(TileId id1, TileId id2)
        {
            int tileX1, tileY1, tileX2, tileY2, level1, level2;
            BingMapsTileSystem.QuadKeyToTileXY(id1.Id, out tileX1, out tileY1, out level1);
            BingMapsTileSystem.QuadKeyToTileXY(id2.Id, out tileX2, out tileY2, out level2);
            int dx = tileX1 - tileX2;
            int dy = tileY1 - tileY2;
            return dx*dx+dy*dy;
        }

        public static void getCellCoordiate(double lat, double lon, out int tileX, out int tileY)
        {
            int pixelX = 0;
            int pixelY = 0;
            BingMapsTileSystem.LatLongToPixelXY(lat, lon, levelOfDetail, out pixelX, out pixelY);
            BingMapsTileSystem.PixelXYToTileXY(pixelX, pixelY, out tileX, out tileY);
        }

        /// <summary>
        /// give the metric size of a tile at a given geo coordinate
        /// </summary>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public static void getTileSize(double lat, double lon, out double width, out double height)
        {
            double s = BingMapsTileSystem.GroundResolution(lat, levelOfDetail);
            int pixelX = 0;
            int pixelY = 0;
            BingMapsTileSystem.LatLongToPixelXY(lat, lon, levelOfDetail, out pixelX, out pixelY);
            int tileX;
            int tileY;
            BingMapsTileSystem.PixelXYToTileXY(pixelX, pixelY, out tileX, out tileY);
            // X and Y tile sizes are the same
            width = s * 256;
            height = s * 256;
        }
    }


    #region AABoundingBox

    /// <summary>
    /// Axis aligned bounding box class
    /// </summary>
    internal class AABoundingBox
    {
        private Microsoft.Xna.Framework.Vector3 lower;
        private Microsoft.Xna.Framework.Vector3 higher;

        /// <summary>
        /// constructor of bounding box
        /// </summary>
        /// <param name="x">x coordinate of two initial points</param>
        /// <param name="y">y coordinate of two initial points</param>
        /// <param name="z">z coordinate of two initial points</param>
        public AABoundingBox(float x, float y, float z)
        {
            // Starts as a degenerate box at one point; Expand grows it.
            Microsoft.Xna.Framework.Vector3 v = new Microsoft.Xna.Framework.Vector3(x, y, z);
            lower = v;
            higher = v;
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="other">other BB object</param>
        public AABoundingBox(AABoundingBox other)
        {
            this.lower = other.lower;
            this.higher = other.higher;
        }

        /// <summary>
        /// expand the bounding box region so this contains the point specified by the inputs (x,y,z)
        /// </summary>
        /// <param name="x">x coorindate of the point to include</param>
        /// <param name="y">y coorindiate of the point to include</param>
        /// <param name="z">z coordinate of the point to include</param>
        public void Expand(float x, float y, float z)
        {
            lower.X = Math.Min(lower.X, x);
            lower.Y = Math.Min(lower.Y, y);
            lower.Z = Math.Min(lower.Z, z);
            higher.X = Math.Max(higher.X, x);
            higher.Y = Math.Max(higher.Y, y);
            higher.Z = Math.Max(higher.Z, z);
        }

        /// <summary>
        /// expand to contain the specified region
        /// </summary>
        /// <param name="other">Another bounding box</param>
        public void Merge(AABoundingBox other)
        {
            // Adding both corners of the other box is enough, since boxes are axis aligned.
            Expand(other.lower.X, other.lower.Y, other.lower.Z);
            Expand(other.higher.X, other.higher.Y, other.higher.Z);
        }

        /// <summary>
        /// expand the bounding box region so this contains the point specified by the inputs (x,y,z)
        /// </summary>
        /// <param name="point">Point which is going to include after this call.</param>
        public void Expand(Microsoft.Xna.Framework.Vector3 point)
        {
            this.Expand(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// check if the bounding box contains the given point. 
        /// </summary>
        /// <param name="point">Given point.</param>
        /// <returns>Result of examining if point is inside the bounding box</returns>
        public bool Contains(ref Microsoft.Xna.Framework.Vector3 point)
        {
            return point.X >= lower.X &&
                point.Y >= lower.Y &&
                point.Z >= lower.Z &&
                point.X <= higher.X &&
                point.Y <= higher.Y &&
                point.Z <= higher.Z;
        }

        /// <summary>
        /// check if a given line segment intersect with the bounding box
        /// </summary>
        /// <param name="segmentBegin">Begin point of segment.</param>
        /// <param name="segmentDelta">defines end point of segment: segmentEnd = segmentBegin + segmentDelta.</param>
        /// <returns>True of they intersect(overlap).</returns>
        public bool Intersect(ref Microsoft.Xna.Framework.Vector3 segmentBegin, ref Microsoft.Xna.Framework.Vector3 segmentDelta)
        {
            // True only when an entry or exit parameter lies in [0, 1]. A segment lying wholly
            // inside the box gives 0 crossings and so returns false; ContainsSegment covers that
            // case.
            return IntersectionOfLineSegment(ref segmentBegin, ref segmentDelta) > 0;
        }

        /// <summary>
        /// check if a given line segment is contained by the bounding box
        /// </summary>
        /// <param name="segmentBegin">Begin point of segment</param>
        /// <param name="segmentEnd">End point of segment</param>
        /// <returns>True if they are contained.</returns>
        public bool ContainsSegment(ref Microsoft.Xna.Framework.Vector3 segmentBegin, ref Microsoft.Xna.Framework.Vector3 segmentEnd)
        {
            return Contains(ref segmentBegin) && Contains(ref segmentEnd);
        }

        /// <summary>
        /// Returns the number of intersections that the line-segment specified overlaps of this box. 
        /// </summary>
        /// <param name="segmentBegin">starting vertex of the segment.</param>
        /// <param name="segmentDelta">delta from the starting vertex to the end vertex of the segment.</param>
        /// <returns>number of intersections (0-2)</returns>
        public int IntersectionOfLineSegment(ref Microsoft.Xna.Framework.Vector3 segmentBegin, ref Microsoft.Xna.Framework.Vector3 segmentDelta)
        {
            // SegmentBegin is relative to this's lower vertex
            Microsoft.Xna.Framework.Vector3 segmentRelativeLower = lower - segmentBegin;
            // Slab method: for each axis, find the parameter range t in which begin + t * delta
            // lies between the two planes, then intersect the ranges into [t1, t2].
            Microsoft.Xna.Framework.Vector3 segmentRelativeHigher = higher - segmentBegin;
            float t1 = float.MinValue;
            float t2 = float.MaxValue;
            foreach (Axis axis in Enum.GetValues(typeof(Axis)))
            {
                float p = getCoordinate(segmentDelta, axis);
                // A segment parallel to this axis misses the box unless its start already lies
                // between the two planes on this axis.
                if (p == 0)
                {
                    if (getCoordinate(segmentRelativeLower, axis) > 0 || getCoordinate(segmentRelativeHigher, axis) < 0)
                    {
                        return 0;
                    }
                    continue;
                }
                float pi1 = getCoordinate(segmentRelativeLower, axis) / p;
                float pi2 = getCoordinate(segmentRelativeHigher, axis) / p;
                float pi1Min = Math.Min(pi1, pi2);
                float pi2Max = Math.Max(pi1, pi2);
                if (pi1Min > t1)
                {
                    t1 = pi1Min;
                }
                if (pi2Max < t2)
                {
                    t2 = pi2Max;
                }
                // An empty range, or a box wholly behind the segment start, means no hit.
                if (t1 > t2 || t2 < 0)
                {
                    return 0;
                }
            }//foreach
            int ans = 0;
            // Counts the entry (t1) and exit (t2) that fall within the segment; a start inside the
            // box gives t1 < 0 and counts only the exit.
            if (t1 >= 0 && t1 <= 1) ans++;
            if (t2 >= 0 && t2 <= 1) ans++;
            return ans;
        }

        private float getCoordinate(Microsoft.Xna.Framework.Vector3 point, Axis axis)
        {
            switch (axis)
            {
                case Axis.X:
                    return point.X;
                case Axis.Y:
                    return point.Y;
                case Axis.Z:
                    return point.Z;
                default:
                    throw new ArgumentException();
            }
        }

        private enum Axis
        {
            X, Y, Z
        } // end of enum type "Axis"
    }

    #endregion

    #region Class Building
    /// <summary>
    /// Class Building
    /// </summary>    
    internal class Building 
    {
        /// <summary>
        /// bounding box of building
        /// </summary>
        private AABoundingBox boundingBox;

        /// <summary>
        /// bounding box of building
        /// </summary>
        public AABoundingBox BoundingBox { get { return this.boundingBox; } }

        /// <summary>
        /// mem size
        /// </summary>
        public UInt32 MemSize { get; set; }

        /// <summary>
        /// name of building - serves like unique id for building
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// geo coordinate of the building origin, converted from the provided box file origin
        /// </summary>
        public System.Device.Location.GeoCoordinate GeoRef { get; set; }

        /// <summary>
        /// distance between device and building
        /// </summary>
        public double DistanceToDevice { get; set; }

        /// <summary>
        /// vertices of building. Access V(index), V(index + 1), V(index+2)
        /// for three coordinates
        /// </summary>
        private float[] coord;

        /// <summary>
        /// triangles of building
        /// </summary>
        private uint[] tri;

        /// <summary>
        /// count of coordinates
        /// </summary>
        private uint coordCount;

        /// <summary>
        /// index of vertices
        /// </summary>
        private Int32 indexCount;

        /// <summary>
        /// vertices of building
        /// </summary>
        private Int32 vertexCount;

        /// <summary>
        /// static abstract mem estimation of the object itself
        /// </summary>
        /// <returns></returns>
        private static UInt32 getStaticEstimateSize()
        {
            // Rough per-object byte count of the scalar fields; the arrays are added to MemSize as
            // they are allocated.
            return (UInt32)(0 
                + sizeof(UInt32) // coordCount
                + sizeof(Int32) // indexCount
                + sizeof(Int32) // vertexCount
                + sizeof(Double) // DistanceToDevice
                + sizeof(Int32) // State
                + sizeof(UInt32) // MemSize
                );
        }

        public enum States
        {
            INVALID_OCCLUSION_INFO = 0, /* pending for generate occlusion_info */
            OCCLUSION_INFO_AVAILABLE = 1, /* generated occlusion_info */
        } // end of enum type "States"
        public States State { get; set; }

        public enum Educing
        {
            ORDERED_WALL = 0, 
            ARBITRARILY_INDEXED_PRIMITIVES = 1, 
            UNEDUCIBLE = 2,
        } // end of enum type "Educing"
        /// <summary>
        /// Set to UNEDUCIBLE in the constructor and to ARBITRARILY_INDEXED_PRIMITIVES after a
        /// successful fromCs3d.
        /// </summary>
        public Educing topological_educing;

        /// <summary>
        /// Constructor
        /// </summary>
        public Building()
        {
            this.State = States.INVALID_OCCLUSION_INFO;
            this.MemSize = getStaticEstimateSize();
            this.topological_educing = Educing.UNEDUCIBLE;
        } // end of Building ctor

        /// <summary>
        /// Creates a Building from a CS3D model, relative to the relative origin
        /// </summary>
        /// <param name="model">Input model</param>
        /// <param name="bldName">cs3d internal name</param>
        /// <param name="geoOrigin">geo position of world origin</param>
        /// <returns>True if everything went fine</returns>
        public bool fromCs3d(string bldName, CLModelCS3D model, GeoCoordinate geoOrigin)
        {
            // Without a known origin no metric offset can be formed, so nothing is loaded and the
            // building stays empty.
            if (geoOrigin == null || geoOrigin.IsUnknown)
            {
                return false;
            }

            double latitude = 0.0;
            double longitude = 0.0;

            model.getGeoReference(ref latitude, ref longitude);
            GeoRef = new GeoCoordinate(latitude, longitude); // save geo origin

            // get the whole vertex-buffer (fixed part)
            string vertexName = "vertex";
            int attributeSize = model.getVertexAttribSize(ref vertexName);
            vertexCount = model.vertexCount();
            // Coordinates are interleaved, attributeSize floats per vertex. The later code reads
            // only indices 0 to 2 per vertex, and V() assumes a stride of exactly 3.
            coordCount = (uint)(vertexCount * attributeSize);
            coord = new float[coordCount];
            MemSize += (uint)(coordCount * sizeof(float));
            model.getVertexAttribValues(ref vertexName, 0, vertexCount, ref coord);

            const int iX = 0;
            const int iY = 1;
            const int iZ = 2;
            const int iUp = 2;

            bool only_flip_yz = false;
            float yMin = 1e14f;
            float yMax = -1e10f;
            if (!only_flip_yz)
            {
                for (int ix = 0; ix < vertexCount; ix++)
                {
                    int attribOffset = ix * attributeSize;
                    // The model's up axis is Z (iUp = 2); its range is scanned so heights can be
                    // rebased to the lowest point.
                    if (yMin > coord[attribOffset + iUp])
                    {
                        yMin = coord[attribOffset + iUp];
                    }
                    if (yMax < coord[attribOffset + iUp])
                    {
                        yMax = coord[attribOffset + iUp];
                    }
                } // end of for(vertices)

                if (yMin > yMax)
                {
                    float backup = yMin;
                    yMin = yMax;
                    yMax = backup;
                }
                // any height higher than 9000 is not physically understood
                if (yMin > 9000 || yMax < -1000)
                {
                    yMin = 0;
                    yMax = yMin + 1000;
                }
            }

            // simply flip axes
            for (int ix = 0; ix < vertexCount; ix++)
            {
                float yTemp = -10000000.0f;
                int attribOffset = ix * attributeSize;
                float backup = coord[attribOffset + iY];
                if (only_flip_yz)
                {
                    coord[attribOffset + iY] = coord[attribOffset + iZ];
                }
                else
                {
                    // Converts from Z-up to Y-up: the new Y is the height above the lowest vertex
                    // and the new Z takes the old Y.
                    yTemp = coord[attribOffset + iZ];
                    float height = (yTemp - yMin); /* subtract lowest point */
                    coord[attribOffset + iY] = height;
                }
                coord[attribOffset + iZ] = backup;
            }


            float[] translation = new float[3];

            // Distances along a meridian and along a parallel from the world origin give the
            // building origin's offset in meters: Z north and X east, with signs set below because
            // GetDistanceTo is never negative.
            double offZ = geoOrigin.GetDistanceTo(new GeoCoordinate(latitude, geoOrigin.Longitude, 0.0));
            double offX = geoOrigin.GetDistanceTo(new GeoCoordinate(geoOrigin.Latitude, longitude, 0.0));

            if (latitude < geoOrigin.Latitude)
                offZ = -offZ;
            if (longitude < geoOrigin.Longitude)
                offX = -offX;

            translation[iX] = (float)offX;
            // No vertical shift; heights are already rebased to the building's lowest point.
            translation[iY] = 0;
            translation[iZ] = (float)offZ;

            for (int ix = 0; ix < vertexCount; ix++)
            {
                for (int attributeOffset = 0; attributeOffset < attributeSize; ++attributeOffset)
                {
                    coord[ix * attributeSize + attributeOffset] = coord[ix * attributeSize + attributeOffset] + translation[attributeOffset];
                } // end of for(attributeOffset)
            } // end of for(vertices)

            // get the whole index-buffer
            indexCount = model.indexCount();
            // Sized at indexCount times attributeSize, but only the first indexCount entries are
            // filled below.
            tri = new uint[indexCount * attributeSize];
            MemSize += (uint)(indexCount * attributeSize * sizeof(uint));
            // temporary copy, has to be given as an array
            int[] tri_tmp = new int[indexCount * attributeSize];
            model.getIndices(0, indexCount, ref tri_tmp);
            for (int ix = 0; ix < indexCount; ++ix)
            {
                tri[ix] = (UInt32)tri_tmp[ix];
            } // end of for(vertices)

            // some extra stuff
            coordCount = 0;
            topological_educing = Educing.ARBITRARILY_INDEXED_PRIMITIVES;

            // build the bounding box
            if (vertexCount > 0)
            {
                int valueCount = vertexCount * attributeSize;
                boundingBox = new AABoundingBox(coord[0], coord[1], coord[2]);
                for (int i = attributeSize; i < valueCount; i += attributeSize)
                {
                    boundingBox.Expand(coord[i], coord[i + 1], coord[i + 2]);
                }
            }
            return true;
        }

        public bool IntersectBoundingBox(ref Microsoft.Xna.Framework.Vector3 segmentBegin, ref Microsoft.Xna.Framework.Vector3 segmentDelta)
        {
            if (boundingBox == null)
            {
                // A missing box counts as a possible hit so the building is not culled.
                return true;
            }
            return boundingBox.Intersect(ref segmentBegin, ref segmentDelta);
        }

        /// <summary>
        /// get number of vertices
        /// </summary>
        public int getVertexCount { get { return this.vertexCount; } }

        /// <summary>
        /// get number of vertex indices
        /// </summary>
        public int getIndexCount { get { return this.indexCount; } }

        /// <summary>
        /// get vertex index
        /// </summary>
        /// <param name="ix">of index to be queried</param>
        /// <returns>vertex index</returns>
        public UInt32 getVertexIndexAttribute(UInt32 ix)
        {
            return this.tri[ix];
        }

        /// <summary>
        /// test vertex coordinate
        /// </summary>
        /// <param name="ix">of vertex to be queried</param>
        /// <returns>vertex coordinate</returns>
        public Microsoft.Xna.Framework.Vector3 V(UInt32 ix)
        {
            // Assumes a 3-float stride per vertex; ix is the vertex number, not the float offset.
            return new Microsoft.Xna.Framework.Vector3(coord[ix * 3], coord[ix * 3 + 1], coord[ix * 3 + 2]);
        }

        /// <summary>
        /// holds the name of the debug building here
        /// </summary>
        public static string DebugMesh { get; set; }

        /// <summary>
        /// holds the poi building name here
        /// </summary>
        public static string DebugPoiName { get; set; }
    }
    #endregion
}
