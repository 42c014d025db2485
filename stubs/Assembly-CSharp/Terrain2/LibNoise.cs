// Stand-in for the LibNoise library the game ships (LibNoise.Voronoi and its value-noise hash),
// written as the library documents Voronoi noise: each unit cell holds one seed point jittered by
// value noise; a point takes the nearest seed of the 5x5x5 cells around it, then optionally its
// distance, plus the displacement times the seed cell's value.
using System;

namespace LibNoise
{
    public partial class ValueNoiseBasis
    {
        public static int IntValueNoise(int x, int y, int z, int seed)
        {
            int n = (1619 * x + 31337 * y + 6971 * z + 1013 * seed) & 2147483647;
            n = (n >> 13) ^ n;
            return (n * (n * n * 60493 + 19990303) + 1376312589) & 2147483647;
        }

        /// <summary>A value in (-1, 1].</summary>
        public static double ValueNoise(int x, int y, int z, int seed) => 1.0 - IntValueNoise(x, y, z, seed) / 1073741824.0;

        public static double ValueNoise(int x, int y, int z) => ValueNoise(x, y, z, 0);
    }

    public partial class Voronoi
    {
        private const double Sqrt3 = 1.7320508075688772935;
        public double Frequency { get; set; }
        public double Displacement { get; set; }
        public int Seed { get; set; }
        public bool UseDistance { get; set; }

        public Voronoi(double frequency, double displacement, int seed, bool distance)
        {
            Frequency = frequency;
            Displacement = displacement;
            Seed = seed;
            UseDistance = distance;
        }

        public double GetValue(double x, double y, double z)
        {
            x *= Frequency;
            y *= Frequency;
            z *= Frequency;
            int xi = x > 0.0 ? (int)x : (int)x - 1;
            int yi = y > 0.0 ? (int)y : (int)y - 1;
            int zi = z > 0.0 ? (int)z : (int)z - 1;
            double nearest = 2147483647.0, xc = 0.0, yc = 0.0, zc = 0.0;
            for (int zz = zi - 2; zz <= zi + 2; zz++)
                for (int yy = yi - 2; yy <= yi + 2; yy++)
                    for (int xx = xi - 2; xx <= xi + 2; xx++) {
                        double xp = xx + ValueNoiseBasis.ValueNoise(xx, yy, zz, Seed);
                        double yp = yy + ValueNoiseBasis.ValueNoise(xx, yy, zz, Seed + 1);
                        double zp = zz + ValueNoiseBasis.ValueNoise(xx, yy, zz, Seed + 2);
                        double xd = xp - x, yd = yp - y, zd = zp - z;
                        double distance = xd * xd + yd * yd + zd * zd;
                        if (distance < nearest) {
                            nearest = distance;
                            xc = xp;
                            yc = yp;
                            zc = zp;
                        }
                    }
            double value = 0.0;
            if (UseDistance) {
                double xd = xc - x, yd = yc - y, zd = zc - z;
                value = Math.Sqrt(xd * xd + yd * yd + zd * zd) * Sqrt3 - 1.0;
            }
            return value + Displacement * ValueNoiseBasis.ValueNoise((int)Math.Floor(xc), (int)Math.Floor(yc), (int)Math.Floor(zc));
        }
    }
}
