using System;

namespace Quamevik.Menu
{
    internal static partial class PqsVoronoiOrdered
    {
        /// <summary>
        /// Gives Voronoi.GetValue's result bit for bit. The 5x5x5 cells around the point are
        /// visited in ascending order of their squared axis bounds, and a loop stops once the bound
        /// alone exceeds the best distance. Bounds add in the distance's own order, so rounding can
        /// never lift a bound above a true distance. Equal distances keep the cell that GetValue
        /// visits first (z, then y, then x ascending).
        /// </summary>
        internal static unsafe double Evaluate(LibNoise.Voronoi noise, double x, double y, double z)
        {
            x *= noise.Frequency;
            y *= noise.Frequency;
            z *= noise.Frequency;
            int xOrigin = Cell(x), yOrigin = Cell(y), zOrigin = Cell(z);
            double* xLower = stackalloc double[5], yLower = stackalloc double[5], zLower = stackalloc double[5];
            int* xOrder = stackalloc int[5], yOrder = stackalloc int[5], zOrder = stackalloc int[5];
            AxisOrder(x, xOrigin, xLower, xOrder);
            AxisOrder(y, yOrigin, yLower, yOrder);
            AxisOrder(z, zOrigin, zLower, zOrder);
            int seed = noise.Seed;
            var best = new Nearest { Distance = 2147483647.0, CellOrder = int.MaxValue };
            for (int k = 0; k < 5; k++)
            {
                int zSlot = zOrder[k];
                if (zLower[zSlot] > best.Distance) break;
                for (int j = 0; j < 5; j++)
                {
                    int ySlot = yOrder[j];
                    if (yLower[ySlot] + zLower[zSlot] > best.Distance) break;
                    for (int i = 0; i < 5; i++)
                    {
                        int xSlot = xOrder[i];
                        if (xLower[xSlot] + yLower[ySlot] + zLower[zSlot] > best.Distance) break;
                        int cellX = xOrigin - 2 + xSlot, cellY = yOrigin - 2 + ySlot, cellZ = zOrigin - 2 + zSlot;
                        int hash = 1619 * cellX + 31337 * cellY + 6971 * cellZ;
                        double pointX = cellX + Jitter(hash + 1013 * seed);
                        double pointY = cellY + Jitter(hash + 1013 * (seed + 1));
                        double pointZ = cellZ + Jitter(hash + 1013 * (seed + 2));
                        double dx = pointX - x, dy = pointY - y, dz = pointZ - z;
                        double distance = dx * dx + dy * dy + dz * dz;
                        int order = (zSlot * 5 + ySlot) * 5 + xSlot;
                        if (distance < best.Distance || (distance == best.Distance && order < best.CellOrder))
                            best = new Nearest { Distance = distance, X = pointX, Y = pointY, Z = pointZ, CellOrder = order };
                    }
                }
            }
            double value = noise.UseDistance ? Math.Sqrt(best.Distance) * 1.7320508075688772935 - 1.0 : 0.0;
            return value + noise.Displacement * Jitter(1619 * (int)Math.Floor(best.X)
                + 31337 * (int)Math.Floor(best.Y) + 6971 * (int)Math.Floor(best.Z));
        }
    }
}
