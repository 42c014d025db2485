/*
 * Computes how a box seen from a given direction lands on a view plane, and how much of a
 * rectangle another rectangle covers. OcclusionProjection.Project transforms a local box's eight
 * corners by a matrix. It records each corner's depth along a sight direction and its X and Z
 * coordinates after the rotation held by a Plane. OcclusionRectangle.CoveredBy then returns the
 * fraction of a particle rectangle, placed at an offset, that overlaps a surface rectangle
 * spanning ±extent about the origin. Both types are immutable or passed by value; they share no
 * state.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Quamevik.FlightPasses
{
    /// <summary>Fraction of a particle rectangle covered by a surface rectangle centred on the origin.</summary>
    internal readonly struct OcclusionRectangle
    {
        /// <summary>
        /// Edges of the particle rectangle relative to its own offset; CoveredBy adds the offset on
        /// every call.
        /// </summary>
        private readonly double left, right, bottom, top;

        internal OcclusionRectangle(Vector2 min, Vector2 max)
        {
            left = min.x; right = max.x; bottom = min.y; top = max.y;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal double CoveredBy(Vector2 offset, Vector2 extent, bool body)
        {
            double pMin = offset.x + left, pMax = offset.x + right;
            double sMin = -extent.x;
            bool projectionX = pMax >= sMin && pMin <= extent.x
                || body && !(pMax < sMin || pMin > extent.x);

            double pBottom = offset.y + bottom, pTop = offset.y + top;
            double sBottom = -extent.y;
            bool projectionY = pTop >= sBottom && pBottom <= extent.y
                || body && !(pTop < sBottom || pBottom > extent.y);
            // Rectangles that are disjoint on either axis cover nothing.
            if (!projectionX || !projectionY) { return 0d; }

            double particleArea = (pMax - pMin) * (pTop - pBottom);

            // A degenerate particle rectangle returns 0 instead of dividing by zero below.
            if (particleArea == 0d) { return 0d; }

            // Intersection width is the smaller right edge minus the larger left edge; with body
            // set and a zero extent, the surface's left edge is taken as 0 rather than -extent.
            double width = Math.Min(extent.x, pMax)
                - Math.Max(body && extent.x == 0f ? 0d : sMin, pMin);
            double height = Math.Min(extent.y, pTop)
                - Math.Max(body && extent.y == 0f ? 0d : sBottom, pBottom);
            // Overlap is clamped so the returned fraction is never negative.
            if (width < 0d) { width = 0d; }
            if (height < 0d) { height = 0d; }
            return width * height / particleArea;
        }
    }

    /// <summary>
    /// Projects transformed boxes onto a sight direction and onto the plane described by a rotation.
    /// </summary>
    internal static class OcclusionProjection
    {
        /// <summary>
        /// Applies the matrix's upper 3x4 block (linear part plus the m03/m13/m23 translation) to a
        /// point, computed in double precision.
        /// </summary>
        internal static Vector3d WorldAnchor(in Matrix4x4 basis, Vector3 anchor)
        {
            double x = anchor.x, y = anchor.y, z = anchor.z;
            return new Vector3d(
                basis.m00 * x + basis.m01 * y + basis.m02 * z + basis.m03,
                basis.m10 * x + basis.m11 * y + basis.m12 * z + basis.m13,
                basis.m20 * x + basis.m21 * y + basis.m22 * z + basis.m23);
        }

        /// <summary>
        /// Running extents of projected points; the six fields must start at the opposite extremes,
        /// as Project sets them, so the first point included sets every bound.
        /// </summary>
        internal struct Bounds
        {
            internal double MinDepth, MaxDepth, MinX, MaxX, MinZ, MaxZ;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void Include(double x, double y, double z, in Vector3d direction, in Plane plane)
            {
                // Depth is the dot product with direction, so it is a true distance only when
                // direction has unit length.
                double depth = direction.x * x + direction.y * y + direction.z * z;
                if (depth < MinDepth) { MinDepth = depth; }
                if (depth > MaxDepth) { MaxDepth = depth; }
                // px and pz are the X and Z components of the point after rotation by the Plane's
                // quaternion; the Y component is never needed.
                double px = plane.XX * x + plane.XY * y + plane.XZ * z;
                double pz = plane.ZX * x + plane.ZY * y + plane.ZZ * z;
                MinX = Math.Min(MinX, px);
                MaxX = Math.Max(MaxX, px);
                MinZ = Math.Min(MinZ, pz);
                MaxZ = Math.Max(MaxZ, pz);
            }
        }

        internal readonly struct Plane
        {
            internal readonly double XX, XY, XZ, ZX, ZY, ZZ;

            /// <summary>
            /// Fills in the first and third rows of the standard rotation matrix for q; the formula
            /// is a pure rotation only when q has unit length.
            /// </summary>
            internal Plane(QuaternionD q)
            {
                double x2 = q.x * 2d, y2 = q.y * 2d, z2 = q.z * 2d;
                double yy = q.y * y2;
                XX = 1d - (yy + q.z * z2);
                XY = q.x * y2 - q.w * z2;
                XZ = q.x * z2 + q.w * y2;
                ZX = q.x * z2 - q.w * y2;
                ZY = q.y * z2 + q.w * x2;
                ZZ = 1d - (q.x * x2 + yy);
            }
        }

        /// <summary>
        /// Returns depth and plane bounds for the eight corners of a box given by center and size
        /// in the matrix's local space. A zero size collapses all corners to one point, so each min
        /// equals its max.
        /// </summary>
        internal static Bounds Project(
            in Matrix4x4 matrix,
            Vector3 center,
            Vector3 size,
            Vector3d direction,
            in Plane plane)
        {
            // Half extents put the corners at center ± half size on each axis.
            double hx = size.x * .5, hy = size.y * .5, hz = size.z * .5;

            // Each corner is the sum of one scaled column per axis plus the translation. Scaling
            // the six columns once lets the eight corners share these products instead of doing a
            // full matrix multiply per corner.
            Vector3d cxl = Column(matrix.m00, matrix.m10, matrix.m20, center.x - hx);
            Vector3d cxh = Column(matrix.m00, matrix.m10, matrix.m20, center.x + hx);
            Vector3d cyl = Column(matrix.m01, matrix.m11, matrix.m21, center.y - hy);
            Vector3d cyh = Column(matrix.m01, matrix.m11, matrix.m21, center.y + hy);
            Vector3d czl = Column(matrix.m02, matrix.m12, matrix.m22, center.z - hz);
            Vector3d czh = Column(matrix.m02, matrix.m12, matrix.m22, center.z + hz);
            Vector3d origin = new Vector3d(matrix.m03, matrix.m13, matrix.m23);

            Vector3d xLowYLow = cxl + cyl;
            Vector3d xLowYHigh = cxl + cyh;
            Vector3d xHighYLow = cxh + cyl;
            Vector3d xHighYHigh = cxh + cyh;

            // Sentinel starting values; double.MinValue is the most negative double, so any real
            // coordinate replaces it.
            Bounds bounds = new Bounds
            {
                MinDepth = double.MaxValue, MinX = double.MaxValue, MinZ = double.MaxValue,
                MaxDepth = double.MinValue, MaxX = double.MinValue, MaxZ = double.MinValue
            };
            // The eight calls cover every low/high combination of x, y and z exactly once; their
            // order does not affect the min/max result.
            Include(ref bounds, xLowYLow, czl, origin, in direction, in plane);
            Include(ref bounds, xHighYHigh, czh, origin, in direction, in plane);
            Include(ref bounds, xLowYLow, czh, origin, in direction, in plane);
            Include(ref bounds, xLowYHigh, czl, origin, in direction, in plane);
            Include(ref bounds, xHighYLow, czl, origin, in direction, in plane);
            Include(ref bounds, xLowYHigh, czh, origin, in direction, in plane);
            Include(ref bounds, xHighYLow, czh, origin, in direction, in plane);
            Include(ref bounds, xHighYHigh, czl, origin, in direction, in plane);
            return bounds;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Vector3d Column(double x, double y, double z, double weight) =>
            new Vector3d(x * weight, y * weight, z * weight);

        /// <summary>
        /// Adds the combined x/y column, the z column and the translation to get the world-space
        /// corner before passing it to Bounds.Include.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void Include(
            ref Bounds bounds,
            in Vector3d xy,
            in Vector3d z,
            in Vector3d origin,
            in Vector3d direction,
            in Plane plane)
        {
            bounds.Include(xy.x + z.x + origin.x, xy.y + z.y + origin.y, xy.z + z.z + origin.z,
                in direction, in plane);
        }
    }
}
