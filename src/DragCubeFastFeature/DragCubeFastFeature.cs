/*
 * Harmony prefix on DragCubeList.AddSurfaceDragDirection that, while enabled, computes the result
 * with DragCubeComponentsKernel and skips the stock body; otherwise the stock body runs. Install
 * refuses to patch if the target or the curve, drag-curve or Pow methods are missing or already
 * patched, and it reads the private face-direction array through an emitted delegate. The Curves
 * struct feeds the kernel stock curve values, caching the surface curves, multiplier, Cd exponent
 * and Pow results. An optional live verification mode and a binary capture mode compare the kernel
 * bit for bit against the stock path, and either mode disables the feature on a difference.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

// Exact component-wise stock drag cube.
//
// Replaces DragCubeList.AddSurfaceDragDirection with an evaluation of the same
// floating-point operations that writes the result once instead of resetting it
// first. If another plugin has patched that method or the curve methods it relies
// on, the feature is not installed.
public static class DragCubeFastFeature
{
    const string Id = "ralnotra.research.drag-cube-fast";
    static Func<Vector3[]> faceDirections;
    static bool enabled;
    /// <summary>
    /// calls is used only to pick one call in 64 for timing; samples and elapsed accumulate those
    /// timings in Stopwatch ticks.
    /// </summary>
    static uint calls;
    static long samples, elapsed, applications;
    /// <summary>
    /// capture is non-null between StartCapture and StopCapture; groups counts captured calls, and
    /// difference holds the first kernel mismatch seen during capture.
    /// </summary>
    static BinaryWriter capture; static int groups; static string difference;
    /// <summary>
    /// Number of live prefix calls still to be checked against DragCubeFastMath; once it reaches
    /// zero, calls use the kernel alone.
    /// </summary>
    static int verifyRemaining;

    /// <summary>
    /// Reads the owning DragCubeList's surface curves at the given Mach; any Curve value other than
    /// Tail, Surface or Tip reads the multiplier curve.
    /// </summary>
    struct SurfaceSource : DragSurfaceMath.ISource
    {
        internal DragCubeList Owner; internal float Mach;
        public float Evaluate(DragSurfaceMath.Curve curve)
        {
            var curves = Owner.SurfaceCurves; switch(curve) {
            case DragSurfaceMath.Curve.Tail: return curves.dragCurveTail.Evaluate(Mach);
            case DragSurfaceMath.Curve.Surface: return curves.dragCurveSurface.Evaluate(Mach);
            case DragSurfaceMath.Curve.Tip: return curves.dragCurveTip.Evaluate(Mach);
            default: return curves.dragCurveMultiplier.Evaluate(Mach);
            }
        }
    }

    /// <summary>
    /// Curve provider for a single evaluation; a fresh instance is built per call, so its lazily
    /// filled values last only for that call's six faces.
    /// </summary>
    struct Curves : DragCubeFastMath.ICurves
    {
        internal SurfaceSource Source;
        DragSurfaceMath.Cache surface; bool multiplierReady, exponentReady, hasLastWeight;
        float multiplier, exponent, lastCoefficient; uint lastWeight;
        public float Surface(float normalizedDot, int face) { return surface.Evaluate(Source, normalizedDot); }
        public float Coefficient(float weight, int face)
        {
            // Weights are compared by bit pattern, so consecutive faces with identical weights
            // reuse the last coefficient without evaluating DragCurveCd or Pow again.
            uint word = DragPowCache.ToWord(weight);
            if(hasLastWeight && word == lastWeight) return lastCoefficient;
            float value = Source.Owner.DragCurveCd.Evaluate(weight);
            // The Cd power exponent depends only on Mach, so it is read once per instance.
            if(!exponentReady) { exponent = Source.Owner.DragCurveCdPower.Evaluate(Source.Mach); exponentReady = true; }
            lastWeight = word;
            // Equals Mathf.Pow(value, exponent) via the per-thread Pow cache, which must already
            // exist when this runs.
            lastCoefficient = power.Evaluate(value, exponent);
            hasLastWeight = true;
            return lastCoefficient;
        }
        public float Multiplier()
        {
            if(!multiplierReady) { multiplier = Source.Owner.DragCurveMultiplier.Evaluate(Source.Mach); multiplierReady = true; }
            return multiplier;
        }
        public double Lift(float dot, int face) { return Source.Owner.BodyLiftCurve.liftCurve.Evaluate(dot); }
    }
    /// <summary>
    /// Thread-static, so each thread lazily creates its own 256-entry cache in Prefix or Postfix
    /// before any Curves instance uses it.
    /// </summary>
    [ThreadStatic] static DragPowCache power;

    public static string Install()
    {
        var method = AccessTools.DeclaredMethod(typeof(DragCubeList), "AddSurfaceDragDirection",
            new[] { typeof(Vector3), typeof(float), typeof(DragCubeList.CubeData).MakeByRefType() });
        var curve = AccessTools.DeclaredMethod(typeof(FloatCurve), "Evaluate", new[] { typeof(float) });
        var dragCurveValue = AccessTools.DeclaredMethod(typeof(PhysicsGlobals), "DragCurveValue");
        var pow = AccessTools.DeclaredMethod(typeof(Mathf), "Pow", new[] { typeof(float), typeof(float) });
        var field = AccessTools.DeclaredField(typeof(DragCubeList), "faceDirections");
        // A missing member, a changed field type or an existing patch on any of the four methods
        // aborts installation and returns a reason string instead of throwing.
        if(method == null || curve == null || dragCurveValue == null || pow == null || field == null ||
            field.FieldType != typeof(Vector3[]) || Harmony.GetPatchInfo(method) != null ||
            Harmony.GetPatchInfo(curve) != null || Harmony.GetPatchInfo(dragCurveValue) != null ||
            Harmony.GetPatchInfo(pow) != null)
            return "Stock drag cube or curve method unavailable or owned by another plugin";

        // The emitted method loads the private static faceDirections field directly;
        // skipVisibility and the DragCubeList owner let it read the field without per-call
        // reflection.
        var getter = new DynamicMethod("ReadDragCubeFaceDirections", typeof(Vector3[]), Type.EmptyTypes, typeof(DragCubeList), true);
        var il = getter.GetILGenerator(); il.Emit(OpCodes.Ldsfld, field); il.Emit(OpCodes.Ret);
        faceDirections = (Func<Vector3[]>)getter.CreateDelegate(typeof(Func<Vector3[]>));
        verifyRemaining = Environment.GetEnvironmentVariable("QUAMEVIK_AERO_VERIFY_COMPONENTS") == "1" ? 4096 : 0;
        // The prefix replaces the stock body; the postfix always runs and handles timing and
        // capture.
        new Harmony(Id).Patch(method,
            prefix: new HarmonyMethod(typeof(DragCubeFastFeature), "Prefix"),
            postfix: new HarmonyMethod(typeof(DragCubeFastFeature), "Postfix"));
        return "Installed";
    }
    public static string Backend() { return "Exact component-wise drag cube with single result write"; }
    public static long Applications() { return applications; }
    /// <summary>
    /// The last two slots are always 0.
    /// </summary>
    public static long[] ReadCounters() { return new long[] { samples, elapsed, 0, 0 }; }
    public static void SetEnabled(bool value) { enabled = value; }
    public static void StartCapture(string path)
    {
        if(capture != null) throw new InvalidOperationException("Drag cube snapshot already open");
        // FileMode.CreateNew throws if the file already exists, so a capture never overwrites an
        // earlier one.
        capture = new BinaryWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536));
        // The header is a fixed word followed by whether the kernel was enabled when capture
        // started.
        capture.Write(0x31434344); capture.Write(enabled); groups = 0; difference = null;
    }
    public static void StopCapture()
    {
        capture.Dispose(); capture = null;
        // The stream is closed before the exception is thrown, so a mismatch still leaves a
        // complete file, and the kernel stays disabled afterwards.
        if(difference != null) { enabled = false; throw new InvalidDataException(difference); }
    }
    /// <summary>
    /// Harmony binds __0 to __2 to the direction, Mach and result arguments, and the
    /// triple-underscore parameters to the instance's private arrays; returning false skips the
    /// stock body.
    /// </summary>
    static bool Prefix(DragCubeList __instance, Vector3 __0, float __1, ref DragCubeList.CubeData __2,
        float[] ___weightedDrag, float[] ___weightedDepth, float[] ___areaOccluded, out long __state)
    {
        // One call in 64 records a start timestamp (for example the 64th and 128th calls); a value
        // of 0 tells Postfix not to count the call.
        __state = (++calls & 63) == 0 ? Stopwatch.GetTimestamp() : 0;
        // During capture the stock body must run so that Postfix records its result.
        if(!enabled || capture != null) return true;
        var face = faceDirections();
        // Missing or short arrays fall back to the stock body rather than indexing past their
        // ends.
        if(!Valid(face, ___weightedDrag, ___weightedDepth, ___areaOccluded)) return true;
        if(power == null) power = new DragPowCache(256);
        var curves = new Curves { Source = new SurfaceSource { Owner = __instance, Mach = __1 } };
        if(verifyRemaining > 0 && HighLogic.LoadedSceneIsFlight && FlightGlobals.ready) {
            // Copied before either evaluation, so the reference run and the kernel each start with
            // empty curve caches.
            var stock = curves;
            var expected = default(DragCubeList.CubeData);
            DragCubeFastMath.Evaluate(__0, face, ___areaOccluded, ___weightedDrag, ___weightedDepth, ref stock, ref expected);
            DragCubeComponentsKernel.Evaluate(__0, face, ___areaOccluded, ___weightedDrag, ___weightedDepth, ref curves, ref __2);
            string mismatch = DragCubeFastMath.Difference(expected, __2);
            // On a mismatch the reference result is kept, the kernel is switched off and
            // verification ends; returning false still skips the stock body, because the result is
            // already written.
            if(mismatch != null) { __2 = expected; enabled = false; verifyRemaining = 0;
                UnityEngine.Debug.LogError("[QUAMEVIK AeroComponents] Disabled after live mismatch: " + mismatch); return false; }
            if(--verifyRemaining == 0) UnityEngine.Debug.Log("[QUAMEVIK AeroComponents] 4096 live bit-identical drag cubes");
        } else DragCubeComponentsKernel.Evaluate(__0, face, ___areaOccluded, ___weightedDrag, ___weightedDepth, ref curves, ref __2);
        applications++;
        // Counts calls answered by the kernel, including verified ones.
        return false;
    }
    static void Postfix(DragCubeList __instance, Vector3 __0, float __1, ref DragCubeList.CubeData __2,
        float[] ___weightedDrag, float[] ___weightedDepth, float[] ___areaOccluded, long __state)
    {
        if(__state != 0) { elapsed += Stopwatch.GetTimestamp() - __state; samples++; }
        // Capture stops after 16384 groups, but timing is still recorded.
        if(capture == null || groups >= 16384) return;
        var face = faceDirections();
        if(!Valid(face, ___weightedDrag, ___weightedDepth, ___areaOccluded)) return;
        // Each group stores the direction and Mach, then per face the normal, occlusion, weighted
        // drag and depth, followed by stock curve values.
        groups++; Write(__0); capture.Write(__1);
        for(int i = 0; i < 6; i++) {
            Write(face[i]); capture.Write(___areaOccluded[i]);
            float drag = ___weightedDrag[i]; capture.Write(drag); capture.Write(___weightedDepth[i]);
            float dot = Vector3.Dot(__0, face[i]);
            // These mirror the Surface, Coefficient and Lift values of Curves but come straight
            // from the stock methods without caching; lift is written as 0 for faces with a
            // non-positive dot.
            capture.Write(PhysicsGlobals.DragCurveValue(__instance.SurfaceCurves, (dot + 1) * 0.5f, __1));
            capture.Write(drag < 1 ? Mathf.Pow(__instance.DragCurveCd.Evaluate(drag), __instance.DragCurveCdPower.Evaluate(__1)) : drag);
            capture.Write(dot > 0 ? __instance.BodyLiftCurve.liftCurve.Evaluate(dot) : 0d);
        }
        // After the multiplier comes the stock result, which is in __2 because Prefix let the
        // stock body run during capture.
        capture.Write(__instance.DragCurveMultiplier.Evaluate(__1)); Write(__2);
        // When enabled, the kernel result follows, and only the first differing field and its
        // group are kept; StopCapture raises that as an exception.
        if(enabled) {
            if(power == null) power = new DragPowCache(256);
            var curves = new Curves { Source = new SurfaceSource { Owner = __instance, Mach = __1 } };
            var actual = default(DragCubeList.CubeData);
            DragCubeComponentsKernel.Evaluate(__0, face, ___areaOccluded, ___weightedDrag, ___weightedDepth, ref curves, ref actual);
            Write(actual);
            string mismatch = DragCubeFastMath.Difference(actual, __2);
            if(mismatch != null && difference == null) difference = "Live stock drag-cube comparison differs in " + mismatch + " at group " + groups;
        }
    }
    /// <summary>
    /// Requires at least six entries in each array, matching the six faces the evaluators read.
    /// </summary>
    static bool Valid(Vector3[] faces, float[] drag, float[] depth, float[] area)
    {
        return faces != null && faces.Length >= 6 && drag != null && drag.Length >= 6 &&
               depth != null && depth.Length >= 6 && area != null && area.Length >= 6;
    }
    static void Write(Vector3 value) { capture.Write(value.x); capture.Write(value.y); capture.Write(value.z); }
    static void Write(DragCubeList.CubeData data) {
        Write(data.dragVector); Write(data.liftForce); capture.Write(data.area); capture.Write(data.areaDrag);
        capture.Write(data.depth); capture.Write(data.crossSectionalArea); capture.Write(data.exposedArea);
        capture.Write(data.dragCoeff); capture.Write(data.taperDot);
    }
}

// Exact stock drag cube evaluator with component-wise inputs.
//
// Curve access is abstracted through ICurves. Arithmetic order is unchanged.
public static class DragCubeFastMath
{
    /// <summary>
    /// Curve values the evaluators need per face: surface drag at a normalized dot, the drag
    /// coefficient for a weight below 1, the drag multiplier, and body lift at a positive dot.
    /// </summary>
    public interface ICurves
    {
        float Surface(float normalizedDot, int face);
        float Coefficient(float weight, int face);
        float Multiplier();
        double Lift(float dot, int face);
    }

    /// <summary>
    /// Reference evaluator that resets the result and updates its fields in place in stock order;
    /// the kernel must produce bit-identical fields.
    /// </summary>
    public static void Evaluate<T>(Vector3 direction, Vector3[] faces, float[] occluded, float[] drag, float[] depth,
        ref T curves, ref DragCubeList.CubeData result) where T : struct, ICurves
    {
        float totalPositiveDot = 0;
        result.Reset();
        result.dragVector = direction;
        for(int i = 0; i < 6; i++) {
            Vector3 normal = faces[i];
            float dot = Vector3.Dot(direction, normal);
            float normalizedDot = (dot + 1) * 0.5f;
            float value = occluded[i] * curves.Surface(normalizedDot, i);
            float weight = drag[i];
            result.area = result.area + value;
            float coefficient = weight < 1 ? curves.Coefficient(weight, i) : weight;
            result.areaDrag = result.areaDrag + value * coefficient;
            result.crossSectionalArea = result.crossSectionalArea + occluded[i] * Mathf.Clamp01(dot);
            float exponent = weight < 1 && weight > 0.01f ? 1 / weight : 1;
            // The multiplier is requested on every face here, while the kernel asks only once, so
            // the two agree only if the provider returns the same value each time.
            result.exposedArea = result.exposedArea + value / curves.Multiplier() * exponent;
            if(dot <= 0) continue;
            totalPositiveDot += dot;
            double lifting = curves.Lift(dot, i);
            if(!double.IsNaN(lifting))
                result.liftForce = result.liftForce + -normal * (dot * occluded[i] * drag[i] * (float)lifting);
            result.depth = result.depth + dot * depth[i];
            result.taperDot = result.taperDot + dot * exponent;
        }
        // Only faces with a positive dot add to depth and taperDot, which become dot-weighted
        // averages; with no such face they are left unscaled.
        if(totalPositiveDot > 0) {
            float reciprocal = 1 / totalPositiveDot;
            result.depth = result.depth * reciprocal;
            result.taperDot = result.taperDot * reciprocal;
        }
        if(result.area > 0) {
            result.dragCoeff = result.areaDrag / result.area;
            // Recomputing areaDrag as area times the average coefficient can change its last bits
            // relative to the summed value, and the kernel repeats this step.
            result.areaDrag = result.area * result.dragCoeff;
        } else result.dragCoeff = result.areaDrag = 0;
    }
    /// <summary>
    /// Compares bit patterns, so +0 and -0 differ and identical NaN bits match.
    /// </summary>
    static bool Equal(float a, float b) { return DragPowCache.ToWord(a) == DragPowCache.ToWord(b); }
    static bool Equal(Vector3 a, Vector3 b) { return Equal(a.x, b.x) && Equal(a.y, b.y) && Equal(a.z, b.z); }
    /// <summary>
    /// Returns the name of the first differing field in this fixed order, or null when all nine
    /// match.
    /// </summary>
    public static string Difference(DragCubeList.CubeData a, DragCubeList.CubeData b)
    {
        if(!Equal(a.dragVector, b.dragVector)) return "dragVector";
        if(!Equal(a.liftForce, b.liftForce)) return "liftForce";
        if(!Equal(a.area, b.area)) return "area";
        if(!Equal(a.areaDrag, b.areaDrag)) return "areaDrag";
        if(!Equal(a.depth, b.depth)) return "depth";
        if(!Equal(a.crossSectionalArea, b.crossSectionalArea)) return "crossSectionalArea";
        if(!Equal(a.exposedArea, b.exposedArea)) return "exposedArea";
        if(!Equal(a.dragCoeff, b.dragCoeff)) return "dragCoeff";
        if(!Equal(a.taperDot, b.taperDot)) return "taperDot";
        return null;
    }
}

// Direct-mapped cache of Mathf.Pow results keyed by the exact bits of both operands.
public sealed class DragPowCache
{
    /// <summary>
    /// Overlays a float and a uint at the same offset to read a float's bits without numeric
    /// conversion.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] struct FloatWord { [FieldOffset(0)] internal uint Word; [FieldOffset(0)] internal float Value; }
    struct Entry { internal ulong Key; internal float Value; }

    readonly Entry[] table; readonly int mask;
    /// <summary>
    /// Size must be a positive power of two so that size - 1 works as an index mask; for example,
    /// 256 gives mask 255.
    /// </summary>
    public DragPowCache(int size)
    {
        if(size < 1 || (size & (size - 1)) != 0) throw new ArgumentOutOfRangeException("size");
        table = new Entry[size]; mask = size - 1;
        for(int i = 0; i < size; i++) table[i].Value = 1f;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public float Evaluate(float basis, float exponent)
    {
        uint lower = ToWord(basis), upper = ToWord(exponent);
        ulong key = lower | ((ulong)upper << 32);
        unchecked {
            // The slot comes from the basis bits only, while the exponent is part of the key, so
            // two exponents with the same basis replace each other in one slot.
            uint hash = lower * 0x9e3779b9u;
            int slot = ((int)hash ^ (int)(hash >> 16)) & mask;
            // A hit requires both operands' bits to match exactly.
            Entry e = table[slot]; if(e.Key == key) return e.Value;
            return Miss(basis, exponent, slot, key);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] float Miss(float basis, float exponent, int slot, ulong key)
    {
        float value = Mathf.Pow(basis, exponent);
        table[slot] = new Entry { Key = key, Value = value };
        return value;
    }
    /// <summary>
    /// Returns the raw IEEE bits of value, so distinct NaN payloads and the two signed zeros get
    /// distinct words.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static uint ToWord(float value)
    {
        FloatWord w = new FloatWord { Value = value }; return w.Word;
    }
}
