/*
 * Replaces the separate Transform.forward and Transform.position reads inside
 * ModuleEngines.ThrustUpdate with one native call that returns both position and rotation. The
 * call is reached through a fixed offset into the loaded UnityPlayer.dll. Install checks the
 * platform and the SHA-256 of the player binary and builds the delegates, and it must run before
 * SetEnabled, which adds or removes a Harmony transpiler and finalizer. Forward stores the
 * transform and position in thread-static fields, and the following Position call uses them only
 * for the same transform. Capture mode compares native results bitwise with stock reads and writes
 * the count to a file.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;

public static class NativeEnginePoseFeature
{
    const string Owner = "stockoverengineering.engine-pose";
    const string UnityHash = "E661981F033E2F1D32DB6E44D43C0E0C1783B4CB3115CAF393E7722673473317";
    /// <summary>
    /// Added to the UnityPlayer.dll base address to locate the native function that ReadPose calls,
    /// so it only applies to a binary whose hash matches UnityHash.
    /// </summary>
    const int SynchronizedPose = 0xDD9C00;
    static MethodInfo target;
    static Harmony harmony;
    static Func<Transform, IntPtr> address;
    static ReadPose read;
    /// <summary>
    /// Carries the transform from Forward to Position on the same thread. It is set only after a
    /// native read succeeds, and Forward, Position and Clear each reset it.
    /// </summary>
    [ThreadStatic] static Transform saved;
    [ThreadStatic] static Vector3 position;
    static bool enabled;
    static long applications;
    static string proof;
    static int checkedReads;

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void ReadPose(IntPtr transform, out Vector3 position, out Quaternion rotation);

    public static string Install()
    {
        if (IntPtr.Size != 8 || Environment.OSVersion.Platform != PlatformID.Win32NT) return "Unsupported Unity platform";
        IntPtr module = GetModuleHandle("UnityPlayer.dll");
        if (module == IntPtr.Zero) return "Unity player module unavailable";
        // Hashes the file on disk under the game root. Dashes are removed from the hex string, so
        // 0A-1B becomes 0A1B, and the result is compared case-sensitively with the uppercase
        // constant.
        using(SHA256 sha = SHA256.Create()) using(FileStream file = File.OpenRead(Path.Combine(KSPUtil.ApplicationRootPath, "UnityPlayer.dll")))
            if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != UnityHash) return "Unity pose layout differs from measured binary";
        target = AccessTools.DeclaredMethod(typeof(ModuleEngines), "ThrustUpdate");
        FieldInfo native = AccessTools.DeclaredField(typeof(UnityEngine.Object), "m_CachedPtr");
        // Refuses to install when any patch already targets ThrustUpdate, because Rewrite expects
        // the stock instruction sequence.
        if (target == null || Harmony.GetPatchInfo(target) != null || native == null || native.FieldType != typeof(IntPtr)) return "Stock engine pose path unavailable";
        // Uses skipVisibility so the emitted getter can read the non-public native pointer field
        // of a Transform directly on each call.
        DynamicMethod method = new DynamicMethod("ReadTransformAddress", typeof(IntPtr), new[] { typeof(Transform) }, typeof(NativeEnginePoseFeature), true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, native);
        il.Emit(OpCodes.Ret);
        address = (Func<Transform, IntPtr>)method.CreateDelegate(typeof(Func<Transform, IntPtr>));
        read = (ReadPose)Marshal.GetDelegateForFunctionPointer(IntPtr.Add(module, SynchronizedPose), typeof(ReadPose));
        harmony = new Harmony(Owner);
        return "Installed";
    }
    public static string Backend() { return "One synchronized Unity position and rotation read per engine thrust transform"; }
    public static long Applications() { return applications; }
    public static long[] ReadCounters() { return new long[4]; }
    public static void StartCapture(string path) { proof = path; checkedReads = 0; }
    public static void StopCapture()
    {
        if (checkedReads == 0) throw new InvalidOperationException("No live engine transform comparisons");
        File.WriteAllText(proof, "bitwise_pose_reads\n" + checkedReads + "\n");
        proof = null;
    }
    public static void SetEnabled(bool value)
    {
        // Repeated calls with the current state do nothing.
        if (enabled == value) return;
        if (value) {
            Type type = typeof(NativeEnginePoseFeature);
            try {
                // Rewrite is the transpiler and Clear is the finalizer. If Rewrite rejects the IL,
                // all patches under Owner are removed and the exception is rethrown, so enabled
                // keeps its old value.
                harmony.Patch(target, null, null, new HarmonyMethod(type, "Rewrite"), new HarmonyMethod(type, "Clear"));
            }
            catch {
                harmony.UnpatchAll(Owner);
                throw;
            }
        }
        else harmony.UnpatchAll(Owner);
        enabled = value;
    }
    /// <summary>
    /// Drops any pending handoff when ThrustUpdate exits and returns the exception unchanged, so it
    /// still propagates.
    /// </summary>
    static Exception Clear(Exception __exception) { saved = null; return __exception; }
    static Vector3 Forward(Transform transform)
    {
        saved = null;
        if (ReferenceEquals(transform, null)) return transform.forward;
        IntPtr pointer = address(transform);
        if (pointer == IntPtr.Zero) return transform.forward;
        Quaternion rot;
        read(pointer, out position, out rot);
        // Rotating the unit Z axis gives the direction that Transform.forward reports.
        Vector3 forward = rot * Vector3.forward;
        // Capture compares at most 4096 reads. After that, checkedReads stays at 4096 and the
        // comparisons stop.
        if (proof != null && checkedReads < 4096) {
            if (!Same(position, transform.position) || !Same(forward, transform.forward)) throw new InvalidOperationException("Combined Unity pose differs from stock");
            checkedReads++;
        }
        saved = transform;
        return forward;
    }
    static Vector3 Position(Transform transform)
    {
        // Uses the cached position only when the preceding Forward call on this thread succeeded
        // for this exact transform. In every other case it reads the stock property.
        bool use = !ReferenceEquals(saved, null) && ReferenceEquals(saved, transform);
        saved = null;
        if (!use) return transform.position;
        applications++;
        return position;
    }
    /// <summary>
    /// Compares the raw 32-bit patterns of x, y and z. Unlike float ==, this treats -0 and 0 as
    /// different and treats identical NaNs as equal.
    /// </summary>
    static unsafe bool Same(Vector3 a, Vector3 b)
    {
        int* left = (int*)&a;
        int* right = (int*)&b;
        return *left == *right && left[1] == right[1] && left[2] == right[2];
    }
    static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> original)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(original);
        MethodInfo forward = AccessTools.DeclaredPropertyGetter(typeof(Transform), "forward");
        MethodInfo position = AccessTools.DeclaredPropertyGetter(typeof(Transform), "position");
        int f = code.FindIndex(op => op.Calls(forward));
        int p = code.FindIndex(op => op.Calls(position));
        // Requires exactly one forward call and, later, exactly one position call. For example,
        // f=10 and p=14 pass, while a second forward call throws and makes the patch fail.
        if (f < 0 || p <= f || f != code.FindLastIndex(op => op.Calls(forward)) || p != code.FindLastIndex(op => op.Calls(position))) throw new InvalidOperationException("Stock engine thrust pose is no longer a single ordered pair");
        // Call replaces callvirt. The Transform already on the stack becomes the argument of the
        // static replacement.
        code[f].opcode = code[p].opcode = OpCodes.Call;
        code[f].operand = AccessTools.DeclaredMethod(typeof(NativeEnginePoseFeature), "Forward");
        code[p].operand = AccessTools.DeclaredMethod(typeof(NativeEnginePoseFeature), "Position");
        return code;
    }
}
