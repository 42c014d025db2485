/*
 * Sums point forces and moments into a running force and torque about a center, rescales a summed
 * force into drag and lift parts, and normalizes vectors. Callers pass their accumulators by ref,
 * so results build up across repeated calls.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class FarForceAtoms
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void Accumulate(
        ref Vector3 force, ref Vector3 torque,
        Vector3 incoming, Vector3 moment,
        Vector3 location, Vector3 center)
    {
        // Lever arm from the center to where the force acts.
        Vector3 arm = new Vector3(location.x - center.x, location.y - center.y, location.z - center.z);

        force.x += incoming.x;
        force.y += incoming.y;
        force.z += incoming.z;

        // The force adds torque equal to arm × force; for example, arm (1,0,0) with force (0,1,0)
        // gives (0,0,1).
        Vector3 cross = Vector3.Cross(arm, incoming);
        torque.x += cross.x;
        torque.y += cross.y;
        torque.z += cross.z;

        torque.x += moment.x;
        torque.y += moment.y;
        torque.z += moment.z;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void ScalePressure(
        ref Vector3 force, ref Vector3 torque,
        Vector3 direction, float drag, float lift)
    {
        // Splits the force into the part along direction and the rest; this split is exact only
        // when direction has unit length.
        float dot = Vector3.Dot(direction, force);
        Vector3 axial = new Vector3(direction.x * dot, direction.y * dot, direction.z * dot);
        Vector3 lateral = new Vector3(force.x - axial.x, force.y - axial.y, force.z - axial.z);
        axial.x *= drag; axial.y *= drag; axial.z *= drag;
        lateral.x *= lift; lateral.y *= lift; lateral.z *= lift;
        force.x = axial.x + lateral.x;
        force.y = axial.y + lateral.y;
        force.z = axial.z + lateral.z;
        // Torque is scaled by drag alone, never by lift.
        torque.x *= drag; torque.y *= drag; torque.z *= drag;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector3 Normalize(Vector3 v)
    {
        float mag = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        // The negated test also returns zero when mag is NaN.
        if (!(mag > 0.00001f))
            return Vector3.zero;
        return new Vector3(v.x / mag, v.y / mag, v.z / mag);
    }
}
