/*
 * Overlays a float and a uint at offset zero, exposing the float's raw bits.
 */
using System.Runtime.InteropServices;

namespace TelmeVik.Model
{
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal struct FloatBitsUnion
    {
        [FieldOffset(0)]
        public float value;

        [FieldOffset(0)]
        public uint bits;
    }
}
