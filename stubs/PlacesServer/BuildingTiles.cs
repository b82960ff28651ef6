// Stands in for the building data service: the building-coverage index (is there any building in
// a level-15 tile) and the building tile packages (a level-17 tile as a gzip'd tar with one cs3d
// mesh per building, in the layout that TelmeVik's CLModelCS3D reads), computed from the buildings
// of the data file.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;

namespace Stubs
{
    /// <summary>
    /// Building coverage and tile packages. A building is { id, height (meters), footprint: convex
    /// polygon of [lat, lon] corners, in either turn } and belongs to the tile of its first corner.
    /// </summary>
    internal static class BuildingTiles
    {
        /// <summary>
        /// Whether any building lies in the tile of the given quadkey
        /// </summary>
        public static bool Covers(JsonArray buildings, string quadKey)
        {
            return InTile(buildings, quadKey).Any();
        }

        /// <summary>
        /// A gzip'd tar with one entry "{id}.cs3d" per building in the tile of the given quadkey
        /// </summary>
        public static byte[] Package(JsonArray buildings, string quadKey)
        {
            MemoryStream package = new MemoryStream();
            using (GZipStream gzip = new GZipStream(package, CompressionLevel.Optimal))
            using (TarWriter tar = new TarWriter(gzip, TarEntryFormat.Ustar))
            {
                foreach (JsonNode building in InTile(buildings, quadKey))
                {
                    string name = (string)building["id"] + ".cs3d";
                    UstarTarEntry entry = new UstarTarEntry(TarEntryType.RegularFile, name);
                    entry.DataStream = new MemoryStream(Mesh(building));
                    tar.WriteEntry(entry);
                }
            }

            return package.ToArray();
        }

        private static IEnumerable<JsonNode> InTile(JsonArray buildings, string quadKey)
        {
            return buildings.Where(b =>
                QuadKey((double)b["footprint"][0][0], (double)b["footprint"][0][1], quadKey.Length) == quadKey);
        }

        /// <summary>
        /// Quadkey of the tile holding lat, lon at the given level, with the tile math of the engine
        /// </summary>
        private static string QuadKey(double lat, double lon, int level)
        {
            double sinLat = Math.Sin(lat * Math.PI / 180);
            double mapSize = 256L << level;
            double y = 0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI);
            int tileX = (int)Math.Min(Math.Max((lon + 180) / 360 * mapSize + 0.5, 0), mapSize - 1) / 256;
            int tileY = (int)Math.Min(Math.Max(y * mapSize + 0.5, 0), mapSize - 1) / 256;
            string key = "";
            for (int i = level - 1; i >= 0; i--)
            {
                key += (char)('0' + ((tileX >> i) & 1) + 2 * ((tileY >> i) & 1));
            }

            return key;
        }

        /// <summary>
        /// The building as a cs3d mesh: walls and roof over the footprint, the first corner (as a
        /// float) is the geo reference; see CLModelCS3D for the layout
        /// </summary>
        private static byte[] Mesh(JsonNode building)
        {
            JsonArray footprint = building["footprint"].AsArray();
            float refLat = (float)(double)footprint[0][0];
            float refLon = (float)(double)footprint[0][1];
            double metersPerDegree = PlacesServer.EarthRadius * Math.PI / 180;
            List<double[]> corners = footprint.Select(c => new double[]
            {
                ((double)c[1] - refLon) * metersPerDegree * Math.Cos(refLat * Math.PI / 180),
                ((double)c[0] - refLat) * metersPerDegree
            }).ToList();
            int n = corners.Count;

            // corners counter-clockwise seen from above make every triangle below counter-clockwise
            // seen from outside
            double area = 0;
            for (int i = 0; i < n; i++)
            {
                area += corners[i][0] * corners[(i + 1) % n][1] - corners[(i + 1) % n][0] * corners[i][1];
            }

            if (area < 0)
            {
                corners.Reverse();
            }

            // vertices: the corners on the ground (0..n-1), then under the roof (n..2n-1)
            List<int> indices = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                indices.AddRange(new int[] { i, j, n + i, j, n + j, n + i });
            }

            for (int i = 1; i < n - 1; i++)
            {
                indices.AddRange(new int[] { n, n + i, n + i + 1 });
            }

            MemoryStream mesh = new MemoryStream();
            PutFloat(mesh, refLat);
            PutFloat(mesh, refLon);
            PutUInt(mesh, (uint)(2 * n));
            foreach (float z in new float[] { 0, (float)(double)building["height"] })
            {
                foreach (double[] corner in corners)
                {
                    PutFloat(mesh, (float)corner[0]);
                    PutFloat(mesh, (float)corner[1]);
                    PutFloat(mesh, z);
                }
            }

            PutUInt(mesh, (uint)indices.Count);
            foreach (int index in indices)
            {
                PutUInt(mesh, (uint)index);
            }

            return mesh.ToArray();
        }

        private static void PutUInt(Stream stream, uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            stream.Write(bytes, 0, 4);
        }

        private static void PutFloat(Stream stream, float value)
        {
            PutUInt(stream, BitConverter.SingleToUInt32Bits(value));
        }
    }
}
