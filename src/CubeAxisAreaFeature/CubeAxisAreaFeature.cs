using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

internal static class CubeAxisArea
{
    /// <summary>
    /// Rejects a null or short area array and any direction component that is NaN or infinite,
    /// because a NaN comparison and an infinity both fall outside float.MinValue..float.MaxValue.
    /// </summary>
    internal static bool Valid(Vector3 direction, float[] area)
    {
        return area != null && area.Length >= 6
            && direction.x >= float.MinValue && direction.x <= float.MaxValue
            && direction.y >= float.MinValue && direction.y <= float.MaxValue
            && direction.z >= float.MinValue && direction.z <= float.MaxValue;
    }

    /// <summary>
    /// Adds up the projected area along each axis, taking the positive face or the negative face by
    /// sign. For example, direction (0.6, -0.8, 0) gives area[0]*0.6 + area[3]*0.8, and the zero z
    /// component adds nothing.
    /// </summary>
    internal static float Evaluate(Vector3 direction, float[] area)
    {
        float result = 0f;
        float x = direction.x, y = direction.y, z = direction.z;
        // The area indices follow the face order that Install checks: right, left, up, down,
        // forward, back.
        if (x > 0f) result += area[0] * x;
        else if (x < 0f) result += area[1] * -x;
        if (y > 0f) result += area[2] * y;
        else if (y < 0f) result += area[3] * -y;
        if (z > 0f) result += area[4] * z;
        else if (z < 0f) result += area[5] * -z;
        return result;
    }
}

public static class CubeAxisAreaFeature
{
    /// <summary>
    /// Only the Before prefix reads this flag.
    /// </summary>
    private static bool enabled;
    private static uint calls;
    private static long samples;
    private static long elapsed;
    private static long applied;
    /// <summary>
    /// This delegate reads the current static face-direction array reference on every query.
    /// </summary>
    private static Func<Vector3[]> readDirections;
    /// <summary>
    /// This holds the array seen at install time. A later reference mismatch sends queries back to
    /// the stock code.
    /// </summary>
    private static Vector3[] verifiedDirections;
    private static BinaryWriter capture;
    private static int captured;

    public static string Install()
    {
        MethodInfo method = AccessTools.DeclaredMethod(typeof(DragCubeList), "GetCubeAreaDir", new []{typeof(Vector3), typeof(float[])});
        FieldInfo field = AccessTools.DeclaredField(typeof(DragCubeList), "faceDirections");
        // Install refuses if the target method or field is missing, or the method already carries
        // Harmony patches.
        if (method == null || field == null || field.FieldType != typeof(Vector3[]) || !field.IsStatic || Harmony.GetPatchInfo(method) != null)
            return "Stock six-face area query unavailable or already owned";
        // The dynamic method is owned by DragCubeList with visibility checks skipped, so it can
        // load the static field even if that field is not public.
        DynamicMethod dynamic = new DynamicMethod("CubeAreaFaceDirections", typeof(Vector3[]), Type.EmptyTypes, typeof(DragCubeList), true);
        ILGenerator il = dynamic.GetILGenerator();
        il.Emit(OpCodes.Ldsfld, field); il.Emit(OpCodes.Ret);
        readDirections = (Func<Vector3[]>)dynamic.CreateDelegate(typeof(Func<Vector3[]>));
        verifiedDirections = readDirections();
        Vector3[] expected = new []{Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back};
        if (verifiedDirections == null || verifiedDirections.Length != expected.Length) return "Unexpected stock face count";
        for (int i = 0; i < expected.Length; i++) if (!verifiedDirections[i].Equals(expected[i])) return "Unexpected stock direction at face " + i;
        // The patch is applied only after the six stock directions match the order that Evaluate
        // assumes.
        new Harmony("ralnotra.research.axis-cube-area").Patch(method,
            prefix: new HarmonyMethod(typeof(CubeAxisAreaFeature), "Before"),
            postfix: new HarmonyMethod(typeof(CubeAxisAreaFeature), "After"));
        return "Installed";
    }
    public static string Backend() { return "Exact ordered three-axis area in stock drag cubes"; }
    public static void SetEnabled(bool value) { enabled = value; }
    public static long Applications() { return applied; }
    /// <summary>
    /// The last two slots are always zero.
    /// </summary>
    public static long[] ReadCounters() { return new long[]{samples, elapsed, 0L, 0L}; }
    public static void StartCapture(string path)
    {
        // FileMode.CreateNew throws if the file already exists, so each capture needs a new path.
        capture = new BinaryWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536));
        capture.Write(0x31414344); captured = 0;
    }
    public static void StopCapture() { capture.Close(); capture = null; }

    private static bool Before(Vector3 __0, float[] __1, ref float __result, out long __state)
    {
        // Roughly every 64th call stores a timestamp in the state. Zero means this call is not
        // timed.
        __state = (++calls & 63L) == 0 ? Stopwatch.GetTimestamp() : 0L;
        // Returning true runs the stock method. Capture mode always does this, so After can
        // compare the stock result against Evaluate.
        if (!enabled || capture != null || !ReferenceEquals(readDirections(), verifiedDirections) || !CubeAxisArea.Valid(__0, __1)) return true;
        __result = CubeAxisArea.Evaluate(__0, __1);
        applied++;
        // Returning false skips the stock method and keeps the computed __result.
        return false;
    }
    private static void After(Vector3 __0, float[] __1, float __result, long __state)
    {
        // Harmony runs this postfix even when Before skipped the stock method, so the timing
        // covers either path.
        if (__state != 0L) { elapsed += Stopwatch.GetTimestamp() - __state; samples++; }
        // At most 32768 records are written per capture.
        if (capture == null || captured >= 32768 || !ReferenceEquals(readDirections(), verifiedDirections) || !CubeAxisArea.Valid(__0, __1)) return;
        float axis = CubeAxisArea.Evaluate(__0, __1);
        // The comparison uses raw bit patterns, so 0 and -0 count as different.
        if (DragPowCache.ToWord(axis) != DragPowCache.ToWord(__result))
            throw new InvalidDataException("Stock and axis-specialized areas differ in live query " + captured);
        // Each record is 11 floats: the direction, the six areas, the stock result and the axis
        // result.
        capture.Write(__0.x); capture.Write(__0.y); capture.Write(__0.z);
        for (int i=0;i<6;i++) capture.Write(__1[i]);
        capture.Write(__result); capture.Write(axis); captured++;
    }
}

public sealed class DragPowCache
{
    private struct Entry { internal ulong Key; internal float Value; }

    [StructLayout(LayoutKind.Explicit)]
    private struct FloatWord { [FieldOffset(0)] internal uint Word; [FieldOffset(0)] internal float Value; }

    private readonly Entry[] table;
    private readonly int mask;

    /// <summary>
    /// The size must be a power of two so that mask can pick a slot. For example, 6 throws because
    /// 6 &amp; 5 is 4.
    /// </summary>
    public DragPowCache(int size)
    {
        if (size < 1 || (size & (size - 1)) != 0) throw new ArgumentOutOfRangeException("size");
        table = new Entry[size];
        mask = size - 1;
        // An empty slot has key 0, which is basis +0 with exponent +0. Its value of 1 matches
        // Mathf.Pow(0, 0), so a hit on an empty slot still returns the correct result.
        for (int i = 0; i < size; i++) table[i].Value = 1f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Evaluate(float basis, float exponent)
    {
        uint basisWord = ToWord(basis);
        uint exponentWord = ToWord(exponent);
        ulong key = (ulong)basisWord | ((ulong)exponentWord << 32);
        uint mixed = unchecked(basisWord * 0x9E3779B9U);
        // The slot comes only from the basis bits. The exponent is checked through the full key,
        // and each slot holds one entry.
        int slot = (int)((mixed ^ (mixed >> 16)) & mask);
        Entry entry = table[slot];
        // On a miss, the slot is overwritten with the new pair.
        if (entry.Key == key) return entry.Value;
        return Miss(basis, exponent, slot, key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float Miss(float basis, float exponent, int slot, ulong key)
    {
        float value = Mathf.Pow(basis, exponent);
        table[slot] = new Entry { Key = key, Value = value };
        return value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint ToWord(float value)
    {
        FloatWord word;
        // Word is zeroed first so the struct is fully assigned before it is read back.
        word.Word = 0; word.Value = value;
        return word.Word;
    }
}
