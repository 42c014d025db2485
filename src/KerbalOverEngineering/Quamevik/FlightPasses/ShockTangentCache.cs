using System;

namespace Quamevik.FlightPasses
{
    /// <summary>
    /// Tangents of shock angles, one direct-mapped table per thread. Cones of one frame share a few
    /// Mach-derived angles, so most lookups hit.
    /// </summary>
    internal sealed class ShockTangentCache
    {
        [ThreadStatic] private static ShockTangentCache current;

        private readonly long[] keys = new long[64];
        private readonly double[] values = new double[64];
        private readonly bool[] filled = new bool[64];

        internal static ShockTangentCache ForThread => current ?? (current = new ShockTangentCache());

        /// <summary>
        /// The slot is picked from the angle's bits and the entry matches on all of them. Example:
        /// Get(π/4) returns tan(π/4) = 1 (to rounding).
        /// </summary>
        internal double Get(double angle)
        {
            long bits = BitConverter.DoubleToInt64Bits(angle);
            int slot = (int)((ulong)(bits * -7046029254386353131L) >> 58);
            if (filled[slot] && keys[slot] == bits) { return values[slot]; }
            double tangent = Math.Tan(angle);
            keys[slot] = bits;
            values[slot] = tangent;
            filled[slot] = true;
            return tangent;
        }
    }
}
