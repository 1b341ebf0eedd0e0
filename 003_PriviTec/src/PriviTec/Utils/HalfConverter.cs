using System;

namespace PriviTec.Utils
{
    /// <summary>
    /// IEEE 754 half-precision samples (tt:ReID vectors, BytesPerSample=2)
    /// </summary>
    public static class HalfConverter
    {
        public static float HalfToFloat(ushort half)
        {
            return (float)BitConverter.UInt16BitsToHalf(half);
        }
    }
}
