/*
 * Overlays a 16-bit Word on two bytes; on little-endian hosts Low is its low byte.
 */
using System.Runtime.InteropServices;

namespace Core.Cpu
{
    [StructLayout(LayoutKind.Explicit)]
    public struct RegisterPair
    {
        [FieldOffset(0)]
        public ushort Word;
        [FieldOffset(0)]
        public byte Low;
        [FieldOffset(1)]
        public byte High;
    }
}
