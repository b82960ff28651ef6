using System;
using TelmeVik.Model;

namespace TelmeVik.Engine
{
    /// <summary>
    /// One building mesh, read from one cs3d entry of a building tile package.
    /// Layout: every field is 32 bits, most significant byte first.
    ///   float latitude, float longitude: geo reference (degrees), the origin of the vertices
    ///   uint V: vertex count
    ///   V times float x, float y, float z: meters from the geo reference, x east, y north, z up
    ///   uint I: index count, three per triangle
    ///   I times uint: vertex numbers of the triangles, counter-clockwise seen from outside
    /// The only vertex attribute is "vertex", three floats (x, y, z) per vertex.
    /// </summary>
    internal class CLModelCS3D
    {
        /// <summary>
        /// floats per vertex of the "vertex" attribute
        /// </summary>
        private const int VertexAttribSize = 3;

        private double latitude;
        private double longitude;
        private float[] vertices;
        private int[] indices;

        /// <summary>
        /// Read the model from the first size bytes of data
        /// </summary>
        /// <param name="data">file content</param>
        /// <param name="size">file size</param>
        public void read(byte[] data, int size)
        {
            Array.Resize(ref data, size);
            IBufferStream ibs = new IBufferStream();
            ibs.setData(ref data);
            BitStream bs = new BitStream(ref ibs);

            this.latitude = readFloat(bs);
            this.longitude = readFloat(bs);
            this.vertices = new float[bs.read(32) * VertexAttribSize];
            for (int i = 0; i < this.vertices.Length; i++)
            {
                this.vertices[i] = readFloat(bs);
            }

            this.indices = new int[bs.read(32)];
            for (int i = 0; i < this.indices.Length; i++)
            {
                this.indices[i] = (int)bs.read(32);
            }
        }

        private static float readFloat(BitStream bs)
        {
            FloatBitsUnion u = new FloatBitsUnion();
            u.bits = bs.read(32);
            return u.value;
        }

        /// <summary>
        /// Geo reference of the model: the vertices are meters from it
        /// </summary>
        public void getGeoReference(ref double latitude, ref double longitude)
        {
            latitude = this.latitude;
            longitude = this.longitude;
        }

        /// <summary>
        /// Floats per vertex of the named attribute, 0 for an unknown name
        /// </summary>
        public int getVertexAttribSize(ref string name)
        {
            return name == "vertex" ? VertexAttribSize : 0;
        }

        /// <summary>
        /// Number of vertices
        /// </summary>
        public int vertexCount()
        {
            return this.vertices.Length / VertexAttribSize;
        }

        /// <summary>
        /// Copy the named attribute of count vertices, starting at vertex first, to values
        /// </summary>
        public void getVertexAttribValues(ref string name, int first, int count, ref float[] values)
        {
            int size = getVertexAttribSize(ref name);
            Array.Copy(this.vertices, first * size, values, 0, count * size);
        }

        /// <summary>
        /// Number of triangle indices
        /// </summary>
        public int indexCount()
        {
            return this.indices.Length;
        }

        /// <summary>
        /// Copy count indices, starting at index first, to values
        /// </summary>
        public void getIndices(int first, int count, ref int[] values)
        {
            Array.Copy(this.indices, first, values, 0, count);
        }
    }
}
