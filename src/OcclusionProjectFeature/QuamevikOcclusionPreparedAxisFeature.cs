/*
 * Installs Harmony transpilers that send the single Quaternion.FromToRotation call in
 * OcclusionData.Update through Rotate, and the single OcclusionRotationPlane.FromQuaternion call
 * in OcclusionProjectFeature.TryBatch through Plane. Both calls are backed by a per-thread
 * OcclusionPreparedAxis cache. Rotate records the last source, target and rotation. Plane reuses a
 * lazily built plane only while the requested quaternion is bit-identical to that cached rotation.
 * Install refuses unless Update is already patched by the single expected AVX2 owner and neither
 * TryBatch nor FromToRotation is patched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Reuses the rotation between the last source and target axis, and the projection plane
/// derived from it, per thread. A change to the source or target axis recomputes the
/// rotation and drops the cached plane.
/// </summary>
public static class OcclusionPreparedAxisFeature {
    /// <summary>
    /// Harmony id used both for patching and for rolling back with UnpatchAll when installation
    /// fails.
    /// </summary>
    const string Owner = "ralnotra.research.occlusion-prepared-axis";
    /// <summary>
    /// When false, both wrappers call the stock computations directly, but the patches stay in
    /// place.
    /// </summary>
    static bool enabled;
    /// <summary>
    /// Each thread has its own cache, so cached state is never shared between threads.
    /// </summary>
    [ThreadStatic] static OcclusionPreparedAxis prepared;
    /// <summary>
    /// Counts rotation reuses only; plane reuses are not counted.
    /// </summary>
    static long hits;

    public static string Install() {
        MethodInfo update = AccessTools.DeclaredMethod(typeof(OcclusionData), "Update", new[] {
            typeof(Vector3), typeof(bool)});
        MethodInfo rotation = AccessTools.DeclaredMethod(typeof(Quaternion), "FromToRotation",
            new[] { typeof(Vector3), typeof(Vector3) });
        // Any existing patch on FromToRotation means another owner already changed the axis
        // computation, so installation stops.
        if (update == null || rotation == null || Harmony.GetPatchInfo(rotation) != null)
            return "Stock occlusion projection or axis already owned";

        Patches patches = Harmony.GetPatchInfo(update);
        // Update must carry patches from exactly one owner, and it must be the AVX2 projector.
        if (patches == null || patches.Owners.Count != 1 ||
            !patches.Owners.Contains("ralnotra.research.occlusion-project-avx2"))
            return "Expected StockOverEngineering AVX2 projector owner";
        MethodInfo projector = AccessTools.DeclaredMethod(typeof(OcclusionProjectFeature), "TryBatch");
        if (projector == null || Harmony.GetPatchInfo(projector) != null)
            return "Prior AVX2 projector unavailable";

        Harmony harmony = new Harmony(Owner);
        Type type = typeof(OcclusionPreparedAxisFeature);
        try {
            harmony.Patch(projector, transpiler: new HarmonyMethod(type, nameof(RewritePlane)));
            // Priority.Last makes this transpiler see the Update body after other transpilers have
            // run; it still needs exactly one FromToRotation call there.
            HarmonyMethod axis = new HarmonyMethod(type, nameof(RewriteRotation)) { priority = Priority.Last };
            harmony.Patch(update, transpiler: axis);
        } catch {
            // If the Update patch fails after TryBatch was patched, this removes the TryBatch
            // patch before rethrowing.
            harmony.UnpatchAll(Owner);
            throw;
        }
        return "Installed";
    }

    public static string Backend() {
        return "Exact shared quaternion and projection plane versus the prior AVX2 kernel";
    }

    public static void SetEnabled(bool value) { enabled = value; }
    public static long Applications() { return hits; }
    public static long[] ReadCounters() { return OcclusionProjectFeature.ReadCounters(); }

    static Quaternion Rotate(Vector3 from, Vector3 to) {
        if (!enabled) return Quaternion.FromToRotation(from, to);
        bool reused;
        // prepared is a mutable static field, so this call updates the current thread's cache in
        // place rather than a copy.
        Quaternion value = prepared.Rotate(from, to, out reused);
        if (reused) hits++;
        return value;
    }

    static OcclusionRotationPlane Plane(Quaternion rotation) {
        if (!enabled) return OcclusionRotationPlane.FromQuaternion(rotation);
        return prepared.Plane(rotation);
    }

    static IEnumerable<CodeInstruction> RewriteRotation(IEnumerable<CodeInstruction> original) {
        return Replace(original, AccessTools.DeclaredMethod(typeof(Quaternion), "FromToRotation",
            new[] { typeof(Vector3), typeof(Vector3) }), "Rotate");
    }

    static IEnumerable<CodeInstruction> RewritePlane(IEnumerable<CodeInstruction> original) {
        // The plane type is looked up by name in the projector's assembly. It can be a different
        // type from the one declared here, so a copying stub bridges the two.
        Type planeType = typeof(OcclusionProjectFeature).Assembly.GetType("OcclusionRotationPlane", true);
        MethodInfo fromQuaternion = AccessTools.DeclaredMethod(planeType, "FromQuaternion");
        MethodInfo wrapper = AccessTools.DeclaredMethod(typeof(OcclusionPreparedAxisFeature), "Plane");
        // The stub is owned by OcclusionProjectFeature and skips visibility checks, so it can
        // write the target type's non-public fields.
        DynamicMethod replacement = new DynamicMethod(
            "StockOverEngineeringPreparedPlane", planeType, new[] { typeof(Quaternion) },
            typeof(OcclusionProjectFeature), true);
        ILGenerator il = replacement.GetILGenerator();
        LocalBuilder prepared = il.DeclareLocal(wrapper.ReturnType);
        LocalBuilder copy = il.DeclareLocal(planeType);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, wrapper);
        il.Emit(OpCodes.Stloc, prepared);
        string[] fields = { "xx", "xy", "xz", "zx", "zy", "zz" };
        for (int i = 0; i < fields.Length; i++) {
            string name = fields[i];
            FieldInfo source = AccessTools.DeclaredField(wrapper.ReturnType, name);
            FieldInfo target = AccessTools.DeclaredField(planeType, name);
            // Each of the six fields must exist in both types as a double. Otherwise installation
            // throws and the catch in Install rolls back.
            if (source == null || target == null || source.FieldType != typeof(double) ||
                target.FieldType != typeof(double))
                throw new InvalidOperationException("Unexpected thermal plane layout");
            // Loads the address of the result, reads one field from the cached plane and stores it
            // into the matching field.
            il.Emit(OpCodes.Ldloca, copy);
            il.Emit(OpCodes.Ldloca, prepared);
            il.Emit(OpCodes.Ldfld, source);
            il.Emit(OpCodes.Stfld, target);
        }
        il.Emit(OpCodes.Ldloc, copy);
        il.Emit(OpCodes.Ret);
        return Replace(original, fromQuaternion, replacement);
    }

    static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> original,
                                                MethodInfo call, string method) {
        return Replace(original, call, AccessTools.DeclaredMethod(typeof(OcclusionPreparedAxisFeature), method));
    }

    static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> original,
                                                MethodInfo call, MethodInfo replacement) {
        List<CodeInstruction> code = new List<CodeInstruction>(original);
        int first = code.FindIndex(instruction => instruction.Calls(call));
        // Exactly one call site is required; zero or several throws, and the message names the
        // replacement.
        if (first < 0 || first != code.FindLastIndex(instruction => instruction.Calls(call)))
            throw new InvalidOperationException("Unexpected prepared-axis specialization site " + replacement.Name);
        // Forced to Call because the replacement is static, even if the original site used
        // callvirt.
        code[first].opcode = OpCodes.Call;
        code[first].operand = replacement;
        return code;
    }
}

internal struct OcclusionPreparedAxis {
    Vector3 source;
    Vector3 target;
    Quaternion rotation;
    OcclusionRotationPlane plane;
    bool hasRotation;
    bool hasPlane;

    internal Quaternion Rotate(Vector3 from, Vector3 to, out bool reused) {
        // Reuse requires a cached rotation and bit-identical source and target vectors.
        reused = hasRotation && Same(source, from) && Same(target, to);
        if (reused) return rotation;
        source = from;
        target = to;
        rotation = Quaternion.FromToRotation(from, to);
        hasRotation = true;
        // A new rotation invalidates the plane built from the old one.
        hasPlane = false;
        return rotation;
    }

    internal OcclusionRotationPlane Plane(Quaternion requested) {
        // A quaternion other than the cached rotation gets a fresh plane, and the cache is left
        // untouched.
        if (!hasRotation || !Same(rotation, requested)) return OcclusionRotationPlane.FromQuaternion(requested);
        if (!hasPlane) {
            plane = OcclusionRotationPlane.FromQuaternion(requested);
            hasPlane = true;
        }
        return plane;
    }

    /// <summary>
    /// Compares raw bits, x and y as one 64-bit read and then z. So 0f and -0f differ, while
    /// identical NaN bit patterns match.
    /// </summary>
    internal static unsafe bool Same(Vector3 a, Vector3 b) {
        int* x = (int*)&a;
        int* y = (int*)&b;
        return *(long*)x == *(long*)y && x[2] == y[2];
    }

    internal static unsafe bool Same(Quaternion a, Quaternion b) {
        long* x = (long*)&a;
        long* y = (long*)&b;
        return *x == *y && x[1] == y[1];
    }
}

/// <summary>
/// Holds the first and third rows of the rotation matrix as doubles, the rows that produce the
/// projected x and z.
/// </summary>
internal struct OcclusionRotationPlane {
    double xx, xy, xz, zx, zy, zz;

    internal static OcclusionRotationPlane FromQuaternion(Quaternion rotation) {
        float x = rotation.x, y = rotation.y, z = rotation.z, w = rotation.w;
        // Products are taken in float and combined in double. The identity quaternion (0,0,0,1)
        // makes every product zero, so xx and zz are 1 and the other entries are 0.
        float x2 = 2f * x, y2 = 2f * y, z2 = 2f * z;
        float xx = x * x2, yy = y * y2, zz = z * z2;
        float xy = x * y2, xz = x * z2, yz = y * z2;
        float wx = w * x2, wy = w * y2, wz = w * z2;
        return new OcclusionRotationPlane {
            xx = 1.0 - ((double)yy + (double)zz), xy = (double)xy - (double)wz, xz = (double)xz + (double)wy,
            zx = (double)xz - (double)wy, zy = (double)yz + (double)wx, zz = 1.0 - ((double)xx + (double)yy)
        };
    }

    internal static Vector3 Apply(ref OcclusionRotationPlane plane, Vector3 point) {
        // The y result is fixed at 0. With the identity plane, point (3,5,7) becomes (3,0,7).
        double x = point.x, y = point.y, z = point.z;
        return new Vector3(
            (float)(plane.xx * x + plane.xy * y + plane.xz * z), 0f,
            (float)(plane.zx * x + plane.zy * y + plane.zz * z));
    }
}
