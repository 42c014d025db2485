/*
 * StockPqsFixedPoint replaces UpdateQuadsInit with a prefix that creates the root quads and then
 * walks all six quad trees, collapsing, subdividing or running quad callbacks. The walk repeats
 * until a pass changes nothing or ten changing passes in a row leave the quad count no higher;
 * building is then allowed and the six roots are subdivided. The prefix steps aside whenever
 * anything has patched PQ.UpdateSubdivisionInit. StockPqsMapPrewarm reaches Kopernicus's on-demand
 * handler by reflection. Its Cue method preloads map data for a body whose sphere is inactive, and
 * a prefix and postfix around LoadMapSOs log loads taking 0.5 ms or more.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>Replaces the stock initial PQS subdivision with passes repeated until they settle.</summary>
internal static class StockPqsFixedPoint
{
    private static Action<PQS> createQuads;
    private static MethodInfo subdivisionInit;

    internal static void Install(Harmony harmony)
    {
        MethodInfo create = AccessTools.DeclaredMethod(typeof(PQS), nameof(PQS.CreateQuads));
        MethodInfo updateInit = AccessTools.DeclaredMethod(typeof(PQS), nameof(PQS.UpdateQuadsInit));
        subdivisionInit = AccessTools.DeclaredMethod(typeof(PQ), nameof(PQ.UpdateSubdivisionInit));
        if (create == null || updateInit == null || subdivisionInit == null) throw new MissingMethodException("Stock PQS startup traversal");
        // The instance method is bound as an open delegate whose argument is the sphere, so it is
        // called directly without MethodInfo.Invoke.
        createQuads = (Action<PQS>)Delegate.CreateDelegate(typeof(Action<PQS>), create);
        harmony.Patch(updateInit, prefix: new HarmonyMethod(typeof(StockPqsFixedPoint), nameof(Initialize)));
    }

    private static bool Initialize(PQS __instance)
    {
        // Returning true runs stock UpdateQuadsInit instead.
        if (Harmony.GetPatchInfo(subdivisionInit) != null) return true;
        Stopwatch timer = Stopwatch.StartNew();
        // quadAllowBuild stays false for every pass and is set true only just before the final
        // root subdivision.
        createQuads(__instance); __instance.isThinking = true; __instance.quadAllowBuild = false;
        int settled = 0, passes = 0;
        while (settled < 10) {
            int roots = __instance.quadCount; bool changed = false;
            for (int i = 5; i >= 0; i--) changed |= Visit(__instance.quads[i]);
            passes++;
            if (!changed) break;
            // A pass that changed something but did not raise the count adds one to settled, while
            // growth resets it. For example, 600 quads going to 640 resets it to 0, and 640
            // staying 640 adds one.
            settled = roots >= __instance.quadCount ? settled + 1 : 0;
        }
        __instance.quadAllowBuild = true;
        for (int i = 5; i >= 0; i--) __instance.quads[i].UpdateSubdivision();
        __instance.isThinking = false;
        Debug.Log("[QUAMEVIK PQS init] " + __instance.name + " passes=" + passes + " quads="
            + __instance.quadCount + " ms=" + timer.Elapsed.TotalMilliseconds.ToString("F2"));
        // Returning false skips the stock UpdateQuadsInit.
        return false;
    }
    private static bool Visit(PQ quad)
    {
        quad.UpdateTargetRelativity(); PQS sphere = quad.sphereRoot;
        if (quad.isSubdivided) {
            // The collapse rule applies only above minLevel, when the quad is beyond maxLevel or
            // farther than its scaled collapse threshold. A collapsed quad returns at once without
            // visiting its children.
            if (quad.subdivision > sphere.minLevel && (quad.subdivision > sphere.maxLevel
                || quad.gcDist > sphere.collapseThresholds[quad.subdivision] * quad.subdivideThresholdFactor)) {
                quad.Collapse(); return true;
            }
            bool changed = false;
            for (int i = 0; i < 4; i++) if (quad.subNodes[i] != null) changed |= Visit(quad.subNodes[i]);
            return changed;
        }
        // A leaf closer than its scaled subdivision threshold is subdivided while it is still
        // below maxLevel.
        if (quad.gcDist < sphere.subdivisionThresholds[quad.subdivision] * quad.subdivideThresholdFactor
            && quad.subdivision < sphere.maxLevel) { quad.Subdivide(); return true; }
        // An unchanged leaf runs its onUpdate callback, and that counts as a change for the pass.
        PQ.QuadDelegate callback = quad.onUpdate;
        if (callback == null) return false;
        callback(quad); return true;
    }
}

/// <summary>Preloads Kopernicus on-demand map data for an inactive body and logs slow map loads.</summary>
internal sealed class StockPqsMapPrewarm
{
    private const string Log = "[QUAMEVIK PQS map prewarm] ";
    private readonly Type handlerType;
    private readonly MethodInfo preload, updateUnload, startUnload;
    private CelestialBody cued;

    internal StockPqsMapPrewarm(Harmony harmony)
    {
        handlerType = AccessTools.TypeByName("Kopernicus.OnDemand.PQSMod_OnDemandHandler");
        if (handlerType == null) throw new MissingMemberException("Kopernicus PQS on-demand handler");
        preload = Required("PreloadMapSOs"); updateUnload = Required("UpdateUnloadTime"); startUnload = Required("StartMapSOUnload");
        harmony.Patch(Required("LoadMapSOs"), new HarmonyMethod(typeof(StockPqsMapPrewarm), nameof(BeforeLoad)),
            new HarmonyMethod(typeof(StockPqsMapPrewarm), nameof(AfterLoad)));
    }
    private MethodInfo Required(string name)
    {
        MethodInfo method = AccessTools.DeclaredMethod(handlerType, name);
        if (method == null) throw new MissingMethodException(handlerType.FullName, name);
        return method;
    }

    internal void Cue(CelestialBody body)
    {
        // The last body is remembered even when the call returns early below, so repeated cues for
        // the same body do nothing until a different body or null is cued.
        if (cued == body) return;
        cued = body;
        if (body == null || body.pqsController == null || body.pqsController.isActive) return;
        // Inactive children are included, and only enabled handlers belonging to this sphere are
        // used.
        foreach (Component component in body.pqsController.GetComponentsInChildren(handlerType, true)) {
            PQSMod mod = component as PQSMod;
            if (mod == null || mod.sphere != body.pqsController || !mod.modEnabled) continue;
            Stopwatch timer = Stopwatch.StartNew();
            // Each handler is preloaded, has its unload time refreshed and then starts its unload,
            // in that order. A failing handler logs its inner exception and the loop moves on to
            // the next one.
            try { preload.Invoke(mod, null); updateUnload.Invoke(mod, null); startUnload.Invoke(mod, null);
                Debug.Log(Log + body.bodyName + " submittedMs=" + timer.Elapsed.TotalMilliseconds.ToString("F2")); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException ?? exception); }
        }
    }

    private static void BeforeLoad(out long __state) { __state = Stopwatch.GetTimestamp(); }
    private static void AfterLoad(PQSMod __instance, long __state)
    {
        // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency, measured from
        // the timestamp the prefix passed in __state.
        double ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
        if (ms >= 0.5) Debug.Log(Log + __instance.sphere.name + " bindMs=" + ms.ToString("F2"));
    }
}
