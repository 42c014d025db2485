using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Projects the eight occlusion corners of a part with the AVX2 kernel named by
/// RALNOTRA_STOCK_NATIVE_FEATURE, in place of the managed per-corner loop in OcclusionData.Update.
/// OcclusionPreparedAxisFeature builds on this patch.
/// </summary>
public static class OcclusionProjectFeature {
    const string Owner = "ralnotra.research.occlusion-project-avx2";
    static bool enabled;
    static long batches, corners, fallbacks;
    static ProjectKernel kernel;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe delegate int ProjectKernel(OcclusionRotationPlane* plane, Vector3* points, int count, float* extents);

    public static string Install() {
        MethodInfo update = AccessTools.DeclaredMethod(typeof(OcclusionData), "Update", new[] {
            typeof(Vector3), typeof(bool)});
        MethodInfo project = AccessTools.DeclaredMethod(typeof(OcclusionData), "ProjectCorners", new[] { typeof(Quaternion) });
        if (update == null || project == null || Harmony.GetPatchInfo(update) != null)
            return "Stock occlusion projection unavailable or already owned";
        string path = Environment.GetEnvironmentVariable("RALNOTRA_STOCK_NATIVE_FEATURE");
        IntPtr module;
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || !NativeLibrary.TryLoad(path, out module))
            return "AVX2 occlusion kernel unavailable: " + path;
        if (!Avx2.IsSupported) return "AVX2 is not supported by this processor";
        kernel = Marshal.GetDelegateForFunctionPointer<ProjectKernel>(NativeLibrary.GetExport(module, "ProjectOcclusionCorners"));
        new Harmony(Owner).Patch(update, transpiler: new HarmonyMethod(typeof(OcclusionProjectFeature), nameof(Rewrite)));
        return "Installed";
    }

    public static string Backend() { return "AVX2 eight-corner occlusion projection"; }
    public static void SetEnabled(bool value) { enabled = value; }
    public static long Applications() { return batches; }
    public static long[] ReadCounters() { return new long[] { batches, corners, fallbacks, 0 }; }

    static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> original) {
        MethodInfo project = AccessTools.DeclaredMethod(typeof(OcclusionData), "ProjectCorners", new[] { typeof(Quaternion) });
        List<CodeInstruction> code = new List<CodeInstruction>(original);
        int site = code.FindIndex(instruction => instruction.Calls(project));
        // The instance and the rotation stay on the stack, so the static call takes them in order.
        if (site < 0 || site != code.FindLastIndex(instruction => instruction.Calls(project)))
            throw new InvalidOperationException("Unexpected stock occlusion projection IL");
        code[site] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
            AccessTools.DeclaredMethod(typeof(OcclusionProjectFeature), nameof(Project))).MoveLabelsFrom(code[site]);
        return code;
    }

    static void Project(OcclusionData data, Quaternion rotation) {
        if (!enabled || !TryBatch(data, rotation)) {
            fallbacks++;
            data.ProjectCorners(rotation);
        }
    }

    /// <summary>
    /// Hands the corners and the two plane rows of the rotation to the kernel, which writes the
    /// projected minimum and maximum X and Z. A nonzero status leaves the managed loop to run.
    /// </summary>
    public static unsafe bool TryBatch(OcclusionData data, Quaternion rotation) {
        if (data.corners.Length != 8) return false;
        OcclusionRotationPlane plane = OcclusionRotationPlane.FromQuaternion(rotation);
        float* extents = stackalloc float[4];
        fixed (Vector3* points = data.corners)
            if (kernel(&plane, points, 8, extents) != 0) return false;
        data.minX = extents[0]; data.maxX = extents[1]; data.minZ = extents[2]; data.maxZ = extents[3];
        batches++;
        corners += 8;
        return true;
    }
}
