using System;
using UnityEngine;

namespace Quamevik.FlightPasses
{
    /// <summary>
    /// Inertia tensor of a set of rigid bodies about a common centre, summed as a symmetric 3x3
    /// matrix in the reference frame the bodies are given in.
    /// </summary>
    internal struct VesselInertia
    {
        private double xx, yy, zz, xy, xz, yz;

        internal double X => xx;
        internal double Y => yy;
        internal double Z => zz;

        /// <summary>Only the diagonal is reported, in single precision.</summary>
        internal Vector3 Diagonal => new Vector3((float)xx, (float)yy, (float)zz);

        /// <summary>
        /// Adds one body: its principal tensor turned into the frame by orientation (R diag(t) Rᵀ),
        /// plus the parallel-axis term mass·(|r|²I − r rᵀ) for its offset from the centre. Example:
        /// a point mass 2 at offset (1, 0, 0) adds 2 to Y and Z and nothing to X.
        /// </summary>
        internal void AddBody(Vector3 tensor, QuaternionD orientation, double mass, Vector3d offset)
        {
            Vector3d ax = orientation * new Vector3d(1d, 0d, 0d);
            Vector3d ay = orientation * new Vector3d(0d, 1d, 0d);
            Vector3d az = orientation * new Vector3d(0d, 0d, 1d);
            double tx = tensor.x, ty = tensor.y, tz = tensor.z;
            xx += tx * ax.x * ax.x + ty * ay.x * ay.x + tz * az.x * az.x;
            yy += tx * ax.y * ax.y + ty * ay.y * ay.y + tz * az.y * az.y;
            zz += tx * ax.z * ax.z + ty * ay.z * ay.z + tz * az.z * az.z;
            xy += tx * ax.x * ax.y + ty * ay.x * ay.y + tz * az.x * az.y;
            xz += tx * ax.x * ax.z + ty * ay.x * ay.z + tz * az.x * az.z;
            yz += tx * ax.y * ax.z + ty * ay.y * ay.z + tz * az.y * az.z;

            double squared = offset.sqrMagnitude;
            xx += mass * (squared - offset.x * offset.x);
            yy += mass * (squared - offset.y * offset.y);
            zz += mass * (squared - offset.z * offset.z);
            xy -= mass * offset.x * offset.y;
            xz -= mass * offset.x * offset.z;
            yz -= mass * offset.y * offset.z;
        }
    }
}
