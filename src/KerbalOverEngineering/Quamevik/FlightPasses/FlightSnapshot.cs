/*
 * Shared helpers and per-step sample state for the flight passes. FlightMath checks Unity objects
 * through their native pointer and offers clamped arithmetic and a shortest-arc rotation builder.
 * ReferenceFrame and DragResponse are small immutable value holders. FrameSample caches one
 * integrator's aerodynamic inputs and re-samples them only when Advance sees a new FlightClock
 * step or a different integrator. It also computes the lift response lazily.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Quamevik.FlightPasses
{
    /// <summary>Small numeric helpers and checks for Unity's fake-null objects.</summary>
    internal static class FlightMath
    {
        /// <summary>
        /// Reads the cached native pointer directly instead of using Unity's overloaded equality:
        /// true only for a non-null managed reference whose native object pointer is non-zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool HasNativeObject(this UnityEngine.Object value) =>
            !ReferenceEquals(value, null) && value.m_CachedPtr != IntPtr.Zero;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool LacksNativeObject(this UnityEngine.Object value) => !HasNativeObject(value);

        /// <summary>
        /// Linear blend with the fraction held in 0..1. Example: start 2, end 6 and fraction 0.25
        /// give 3; any fraction of 1 or more gives 2 + 4 = 6.
        /// </summary>
        internal static double BlendClamped(double start, double end, double fraction)
        {
            if (fraction <= 0d) { return start; }
            if (fraction >= 1d) { return start + (end - start); }
            return start + (end - start) * fraction;
        }

        /// <summary>
        /// Clamps to 0..1; a NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        internal static double UnitInterval(double raw)
        {
            if (raw < 0d) { return 0d; }
            if (raw > 1d) { return 1d; }
            return raw;
        }

        /// <summary>
        /// Builds the shortest-arc quaternion turning sightline toward upAxis: the cross product is
        /// the vector part, |a||b| + a·b the scalar part, then the result is normalised. Example:
        /// (1,0,0) to (0,1,0) gives axis (0,0,1) and scalar 1; the length is √2, so the result is
        /// (0,0,0.707,0.707), a 90° turn about z.
        /// </summary>
        internal static QuaternionD ProjectionRotation(Vector3d sightline, Vector3d upAxis)
        {
            double dot = Math.Sqrt(sightline.sqrMagnitude * upAxis.sqrMagnitude) + Vector3d.Dot(sightline, upAxis);
            // Near-opposite vectors leave w at about zero and no usable cross product. A half-turn
            // (w = 0) about an axis perpendicular to the sightline is used instead.
            bool degenerate = dot < 1e-12;
            Vector3d axis = degenerate
                ? (Math.Abs(sightline.x) > Math.Abs(sightline.z)
                    ? new Vector3d(-sightline.y, sightline.x, 0d)
                    : new Vector3d(0d, -sightline.z, sightline.y))
                : Vector3d.Cross(sightline, upAxis);

            if (degenerate) { dot = 0d; }
            double squaredLength = axis.sqrMagnitude + dot * dot;
            // The square root is skipped when the squared length is already exactly 1.
            double scale = squaredLength == 1d ? 1d : 1d / Math.Sqrt(squaredLength);

            return new QuaternionD(axis.x * scale, axis.y * scale, axis.z * scale, degenerate ? 0d : dot * scale);
        }
    }

    /// <summary>Rotates vectors by the upper-left 3x3 block of a matrix.</summary>
    internal readonly struct ReferenceFrame
    {
        private readonly Vector3d rowX;
        private readonly Vector3d rowY;
        private readonly Vector3d rowZ;

        /// <summary>
        /// Stores the rows of the matrix's 3x3 block; translation is dropped, so only direction
        /// vectors are affected.
        /// </summary>
        internal ReferenceFrame(Matrix4x4 matrix)
        {
            rowX = new Vector3d(matrix.m00, matrix.m01, matrix.m02);
            rowY = new Vector3d(matrix.m10, matrix.m11, matrix.m12);
            rowZ = new Vector3d(matrix.m20, matrix.m21, matrix.m22);
        }

        /// <summary>
        /// Replaces value with the 3x3 block times value, using one row dot product per component.
        /// </summary>
        internal void Rotate(ref Vector3d value)
        {
            value = new Vector3d(
                Vector3d.Dot(rowX, value),
                Vector3d.Dot(rowY, value),
                Vector3d.Dot(rowZ, value));
        }
    }

    /// <summary>Shape factors for the drag equation.</summary>
    internal readonly struct DragResponse
    {
        internal readonly double PressureScale, ReverseFlow, ForwardFlow, CrossFlow, CoefficientPower;

        internal DragResponse(
            double pressure, double reverse, double forward, double cross, double power)
        {
            PressureScale = pressure;
            ReverseFlow = reverse;
            ForwardFlow = forward;
            CrossFlow = cross;
            CoefficientPower = power;
        }
    }

    /// <summary>
    /// Per-step sample of a flight integrator's aerodynamic inputs, refreshed once per physics step.
    /// </summary>
    internal sealed partial class FrameSample
    {
        /// <summary>
        /// Key of the cached sample together with sequence; compared by reference, not by Unity
        /// equality.
        /// </summary>
        private FlightIntegrator integrator;
        private long sequence;
        private float speedRatio;
        private DragResponse dragResponse;
        private double liftResponse;
        private PhysicsGlobals curveModel;
        private bool haveDrag, haveLift, eagerForIntegrator;

        internal Vector3 Acceleration { get; private set; }
        internal bool Accelerated { get; private set; }
        internal Vector3 OriginVelocity { get; private set; }

        /// <summary>
        /// Dropping the integrator reference makes the next Advance with any non-null integrator
        /// take a new sample.
        /// </summary>
        internal void ReleaseIntegrator()
        {
            integrator = null;
            curveModel = null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void Advance(FlightIntegrator current, long step)
        {
            // A repeated call within the same step for the same integrator keeps the existing
            // sample; a new step or another integrator triggers TakeSample.
            if (sequence == step && ReferenceEquals(integrator, current)) { return; }
            TakeSample(current, step);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal double ReadLiftResponse()
        {
            // The Mach curve is evaluated at speedRatio only on the first read while haveLift is
            // false; PhysicsGlobals.Instance is fetched once and kept in curveModel until
            // ReleaseIntegrator clears it.
            if (!haveLift)
            {
                PhysicsGlobals globals = curveModel ?? (curveModel = PhysicsGlobals.Instance);
                liftResponse = globals.bodyLiftCurve.liftMachCurve.Evaluate(speedRatio);
                haveLift = true;
            }
            return liftResponse;
        }
    }
}
