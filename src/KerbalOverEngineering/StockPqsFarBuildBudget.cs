/*
 * Harmony patches on PQS that take the root quad subdivisions out of UpdateQuadsInit and run them
 * one per frame from UpdateQuads. This happens only while the active vessel is far from its body
 * in normal flight with a nearby camera. During init, the shared initialising field holds the
 * Build that the rewritten root calls fill. EndInit moves a non-empty build into pending, keyed by
 * sphere, and Advance drains it. RunAhead lets a caller advance the current body's build ahead of
 * its UpdateQuads. If installing fails, every patch under the owner id is removed and pending
 * stays null, which turns Clear, RunAhead and HasPending into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>Splits the original blocking initial terrain root build over frames.</summary>
internal static class StockPqsFarBuildBudget
{
    /// <summary>
    /// The same id is used for patching and for UnpatchAll, so a failed install removes only these
    /// patches.
    /// </summary>
    private const string Owner = "quamevik.experimental.stock-pqs-far-build";
    private const string Log = "[QUAMEVIK PQS Far Build] ";

    private static Dictionary<PQS, Build> pending;
    private static FieldInfo thinking;
    private static Build initialising;

    internal static void Install()
    {
        Harmony harmony = new Harmony(Owner);
        try {
            // isThinking is written through this FieldInfo during deferred builds, so a missing
            // field or one that is not a bool stops the install.
            thinking = AccessTools.DeclaredField(typeof(PQS), nameof(PQS.isThinking));
            if (thinking == null || thinking.FieldType != typeof(bool)) throw new MissingFieldException(nameof(PQS), nameof(PQS.isThinking));
            // The dictionary exists before any hook is patched, so Advance and Cancel never see
            // null once patched.
            pending = new Dictionary<PQS, Build>();
            harmony.Patch(Required(nameof(PQS.UpdateQuadsInit)), prefix: Hook("BeginInit"),
                transpiler: Hook("ReplaceRootBuild"), finalizer: Hook("EndInit"));
            harmony.Patch(Required(nameof(PQS.UpdateQuads)), prefix: Hook("Advance"));
            harmony.Patch(Required(nameof(PQS.ResetSphere)), prefix: Hook("Cancel"));
        } catch (Exception exception) {
            harmony.UnpatchAll(Owner); pending = null; Debug.LogException(exception);
        }
    }

    internal static void Clear() { if (pending != null) pending.Clear(); }

    /// <summary>
    /// Calling Advance here stamps the frame on the batch, so the UpdateQuads prefix later in the
    /// same frame returns false without building again.
    /// </summary>
    internal static void RunAhead()
    {
        if (pending == null || pending.Count == 0) return;
        CelestialBody body = FlightGlobals.currentMainBody;
        if (body != null && body.pqsController != null && pending.ContainsKey(body.pqsController)) Advance(body.pqsController);
    }

    internal static bool HasPending(PQS sphere) { return pending != null && sphere != null && pending.ContainsKey(sphere); }
    private static MethodInfo Required(string name)
    {
        MethodInfo method = AccessTools.DeclaredMethod(typeof(PQS), name);
        if (method == null) throw new MissingMethodException(nameof(PQS), name);
        return method;
    }
    private static HarmonyMethod Hook(string name)
    {
        return new HarmonyMethod(typeof(StockPqsFarBuildBudget), name);
    }

    /// <summary>
    /// Worked example of the distance test: a body of radius 600000 needs the vessel beyond 600000
    /// + max(1e6, 1.8e6) = 2.4e6 m from its centre. The camera must also be within 1e5 m of the
    /// vessel, since 1e10 is that distance squared.
    /// </summary>
    private static bool Eligible(PQS sphere)
    {
        if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready || MapView.MapIsEnabled || TimeWarp.CurrentRate != 1f) return false;
        Vessel vessel = FlightGlobals.ActiveVessel; CelestialBody body = vessel == null ? null : vessel.mainBody;
        if (body == null || body != FlightGlobals.currentMainBody || body.pqsController != sphere) return false;
        double surfaceMargin = body.Radius + Math.Max(1000000d, body.Radius * 3d);
        FlightCamera camera = FlightCamera.fetch;
        return (vessel.GetWorldPos3D() - body.position).sqrMagnitude > surfaceMargin * surfaceMargin
            && camera != null && (camera.transform.position - vessel.transform.position).sqrMagnitude < 1.0e10f;
    }

    /// <summary>
    /// The outer initialising value is handed to EndInit through __state and restored there, and
    /// any older pending build for this sphere is dropped first.
    /// </summary>
    private static void BeginInit(PQS __instance, out Build __state)
    {
        __state = initialising; Cancel(__instance);
        // During timewarp, map view, or a distant focus camera, the original complete build remains the fallback.
        initialising = Eligible(__instance) ? new Build(__instance) : null;
    }

    /// <summary>
    /// The exception is returned unchanged, so it still propagates. Generation records the quads
    /// array so Advance can tell when the sphere has replaced it.
    /// </summary>
    private static Exception EndInit(Build __state, Exception __exception)
    {
        Build built = initialising; initialising = __state;
        if (__exception == null && built != null && built.Count > 0) {
            built.StartFrame = Time.frameCount; built.Generation = built.Sphere.quads;
            pending[built.Sphere] = built;
            Debug.Log(Log + built.Sphere.name + " pendingRoots=" + built.Count);
        }
        return __exception;
    }

    // Replace only PQS.UpdateQuadsInit's initial root calls, not deeper children or events.
    private static IEnumerable<CodeInstruction> ReplaceRootBuild(IEnumerable<CodeInstruction> instructions)
    {
        // Exactly one UpdateSubdivision call must be found, or the throw makes Install unpatch
        // everything. The instance call becomes a static call taking the quad as its argument, so
        // the stack layout is unchanged.
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        MethodInfo updateSubdivision = AccessTools.DeclaredMethod(typeof(PQ), nameof(PQ.UpdateSubdivision));
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(StockPqsFarBuildBudget), "QueueOrBuild");
        CodeInstruction[] root = code.Where(item => item.Calls(updateSubdivision)).ToArray();
        if (root.Length != 1) throw new InvalidOperationException("Unexpected stock PQS root build call count: " + root.Length);
        root[0].opcode = OpCodes.Call; root[0].operand = replacement;
        return code;
    }

    private static void QueueOrBuild(PQ quad)
    {
        Build built = initialising;
        // Quads from another sphere, or from an init that is not eligible, are built at once as
        // stock would.
        if (built == null || quad == null || quad.sphereRoot != built.Sphere) { quad.UpdateSubdivision(); return; }
        // Six slots hold the root quads recorded during one init.
        built.Roots[built.Count++] = quad;
    }

    // Return true when stock UpdateQuads should run. Otherwise one queued root is built per frame
    // after a short settling delay, or all remaining roots at once when the sphere is no longer eligible.
    private static bool Advance(PQS __instance)
    {
        // Returning true lets stock UpdateQuads run. Every path that works on a batch returns
        // false and skips it for that frame.
        Build batch; if (!pending.TryGetValue(__instance, out batch)) return true;
        // A replaced quads array means the queued roots belong to an old tree, so the batch is
        // abandoned.
        if (!ReferenceEquals(batch.Generation, __instance.quads)) { Cancel(__instance); return true; }
        if (batch.Frame == Time.frameCount) return false;
        bool synchronous = !Eligible(__instance);
        int age = Time.frameCount - batch.StartFrame;
        // Worked example with StartFrame 100: frames 101 and 102 always wait. Frames 103 to 115
        // wait while the last frame took over 25 ms. From frame 116 a root is built whatever the
        // frame time.
        if (!synchronous && age <= 2) return false;
        if (!synchronous && age <= 15 && Time.unscaledDeltaTime > 0.025f) return false;
        batch.Frame = Time.frameCount;
        // isThinking is forced true while roots are built and restored afterwards, even if a build
        // throws.
        long start = Stopwatch.GetTimestamp(); bool previousThinking = (bool)thinking.GetValue(__instance);
        thinking.SetValue(__instance, true);
        // If a build throws, its batch is removed so the same failure is not retried every frame.
        try {
            // One root is built per call in deferred mode. In synchronous mode the rest are
            // drained, stopping early if a nested call removed or replaced this batch.
            do {
                PQ root = batch.Roots[batch.Next++];
                // Roots that are null, inactive or now belong to another sphere are skipped, but
                // still counted.
                if (root != null && root.sphereRoot == __instance && root.isActive) root.UpdateSubdivision();
            } while (synchronous && batch.Next < batch.Count && IsPending(batch));
        }
        catch { if (IsPending(batch)) pending.Remove(__instance); throw; }
        finally { thinking.SetValue(__instance, previousThinking); }
        // PeakMs keeps the slowest single call for the completion log.
        batch.PeakMs = Math.Max(batch.PeakMs, (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);
        if (batch.Next == batch.Count && IsPending(batch)) {
            pending.Remove(__instance);
            Debug.Log(Log + __instance.name + " processedRoots=" + batch.Count + " peakMs=" + batch.PeakMs.ToString("F2") + " sync=" + synchronous);
        }
        return false;
    }

    /// <summary>
    /// Compares by reference so a newer build for the same sphere is not mistaken for this one.
    /// </summary>
    private static bool IsPending(Build batch) { Build value; return pending.TryGetValue(batch.Sphere, out value) && ReferenceEquals(value, batch); }
    private static void Cancel(PQS __instance)
    {
        if (pending.Remove(__instance)) Debug.Log(Log + __instance.name + " cancelled old roots");
    }

    private sealed class Build
    {
        internal readonly PQS Sphere;
        internal readonly PQ[] Roots = new PQ[6];
        internal PQ[] Generation;
        /// <summary>
        /// Frame starts at -1 so the first Advance is never treated as a second call in the same
        /// frame.
        /// </summary>
        internal int Frame = -1, Count, Next, StartFrame;
        internal double PeakMs;

        internal Build(PQS sphere) { Sphere = sphere; }
    }
}
