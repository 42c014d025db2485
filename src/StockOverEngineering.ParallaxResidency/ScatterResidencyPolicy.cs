/*
 * Threshold checks for scatter residency: dormancy can begin beyond a gap of 5000, and release
 * needs at least 3 seconds spent far.
 */
using System;

static class ScatterResidencyPolicy {
    internal static bool Finite(double value) {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    internal static bool CanBeginDormant(double gap) {
        return Finite(gap) && gap > 5000d;
    }

    /// <summary>
    /// Prefetch within 2000 plus four seconds of closing speed, capped at 12000; e.g. 1000 m/s
    /// gives 6000, 5000 m/s gives 14000, and a non-finite gap always prefetches.
    /// </summary>
    internal static bool Prefetch(double gap, double closingMetersPerSecond) {
        return !Finite(gap) || gap <= 2000d + Math.Min(12000d, 4d * closingMetersPerSecond);
    }

    internal static bool ReleaseAfter(double secondsFar) {
        return secondsFar >= 3d;
    }
}
