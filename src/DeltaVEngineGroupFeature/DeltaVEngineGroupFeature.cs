/*
 * Patches the stock delta-v routine DeltaVStageInfo.GetEngineResourceParts so that, when enabled,
 * it receives a shorter engine list. Install adds a reverse patch (RunStock) that runs the
 * unmodified routine, a prefix (Begin) and a postfix (End). Begin and End share a State value
 * through Harmony's __state. While a capture file is open, up to three shortened calls on the
 * capturing thread are checked: the stock result is computed on the full list and resource amounts
 * are restored, then End compares it with the filtered result and writes one line per check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;

// Builds the exact stock delta-v engine list, then removes only engines whose
// running network and ordered propellant ids equal the predecessor.
public static class DeltaVEngineGroupFeature
{
    private const string Owner = "ralnotra.research.deltav-identical-engine-groups";
    private static bool enabled;
    private static long applications;
    private static long calls;
    private static long ticks;
    private static StreamWriter proof;
    private static int remainingProofs;
    private static int proofThread;

    public static string Install()
    {
        MethodInfo method = AccessTools.DeclaredMethod(typeof(DeltaVStageInfo),
            "GetEngineResourceParts");
        // Any existing patch on the method, whatever its owner, makes Install return without
        // patching anything.
        if (method == null || Harmony.GetPatchInfo(method) != null)
        {
            return "Stock delta-v collector unavailable or already owned";
        }
        FieldInfo field = AccessTools.DeclaredField(typeof(DeltaVStageInfo),
            "partInfoDictionary");
        // Begin receives this private field through Harmony's ___partInfoDictionary injection, so
        // the field type must match exactly.
        if (field == null ||
            field.FieldType != typeof(Dictionary<uint, DeltaVPartInfo>))
        {
            return "Unsupported stock stage part table";
        }
        Type type = typeof(DeltaVEngineGroupFeature);
        Harmony harmony = new Harmony(Owner);
        // RunStock is given the routine's body before the prefix and postfix are attached, so
        // calling it runs the stock logic on whatever list it is passed.
        harmony.CreateReversePatcher(method, new HarmonyMethod(type, "RunStock"))
            .Patch();
        // The two nulls leave the transpiler and finalizer slots empty.
        harmony.Patch(method, new HarmonyMethod(type, "Begin"),
            new HarmonyMethod(type, "End"), null, null);
        return "Installed";
    }

    public static string Backend()
    {
        return "Coalesce adjacent identical crossfeed networks and ordered propellant lists";
    }

    public static void SetEnabled(bool value)
    {
        enabled = value;
    }

    // Number of stock engine collections that were cut down.
    public static long Applications()
    {
        return applications;
    }

    public static long[] ReadCounters()
    {
        // Ticks are Stopwatch timestamp units; the last two slots are always zero.
        return new long[] { calls, ticks, 0, 0 };
    }

    public static void StartCapture(string path)
    {
        // Only calls on the thread that starts the capture are checked, and at most three of them.
        proof = File.CreateText(path);
        proof.WriteLine("engines_stock\tengines_filtered\tfuel_groups\tresource_amounts_verified");
        proofThread = Thread.CurrentThread.ManagedThreadId;
        remainingProofs = 3;
    }

    public static void StopCapture()
    {
        proof.Dispose();
        proof = null;
    }

    private static void Begin(DeltaVStageInfo __instance,
        Dictionary<uint, DeltaVPartInfo> ___partInfoDictionary,
        ref List<DeltaVEngineInfo> __0,
        out State __state)
    {
        // Started is set before any early return so that End can time every call. Expected stays
        // null unless a check runs.
        __state = new State { Started = Stopwatch.GetTimestamp() };
        // With fewer than two engines there is nothing to merge.
        if (!enabled || __0 == null || __0.Count < 2)
        {
            return;
        }
        // Null means nothing was removed or some engine lacked a usable network, so the stock list
        // is passed on unchanged.
        List<DeltaVEngineInfo> recipients = Filter(__0);
        if (recipients == null)
        {
            return;
        }
        Interlocked.Increment(ref applications);
        if (proof != null && remainingProofs != 0 &&
            Thread.CurrentThread.ManagedThreadId == proofThread)
        {
            // The stock routine mutates simulation resources; the reference run
            // records its results and the amounts are restored afterwards.
            __state.Before = __0.Count;
            __state.After = recipients.Count;
            List<ResourceState> resources = CaptureResourceAmounts(___partInfoDictionary);
            try
            {
                // The reference run uses the full list, since __0 is replaced only at the end. The
                // finally block restores every amount even if RunStock throws, so the real call
                // starts from the same values.
                __state.Expected = RunStock(__instance, __0);
                foreach (ResourceState resource in resources)
                {
                    resource.After = resource.Resource.amount;
                }
            }
            finally
            {
                foreach (ResourceState resource in resources)
                {
                    resource.Resource.amount = resource.Before;
                }
            }
            __state.Resources = resources;
        }
        // Assigning the ref parameter changes the argument the stock routine receives.
        __0 = recipients;
    }

    // Identity-based capture avoids depending on unresolved network ownership.
    private static List<ResourceState> CaptureResourceAmounts(
        Dictionary<uint, DeltaVPartInfo> parts)
    {
        // Each resource object is recorded and later restored once, even if several parts reach
        // it.
        HashSet<PartResource> seen = new HashSet<PartResource>();
        List<ResourceState> resources = new List<ResourceState>();
        foreach (DeltaVPartInfo partInfo in parts.Values)
        {
            Part part = partInfo == null ? null : partInfo.part;
            if (part == null || part.SimulationResources == null)
            {
                continue;
            }
            PartResourceList list = part.SimulationResources;
            for (int index = 0; index < list.Count; index++)
            {
                PartResource resource = list[index];
                if (resource != null && seen.Add(resource))
                {
                    resources.Add(new ResourceState { Resource = resource,
                        Before = resource.amount });
                }
            }
        }
        return resources;
    }

    private static void End(State __state, List<DeltaVEngineResourcePartInfo> __result)
    {
        // Every call is counted and timed, including disabled or unfiltered ones.
        Interlocked.Increment(ref calls);
        Interlocked.Add(ref ticks, Stopwatch.GetTimestamp() - __state.Started);
        if (__state.Expected == null)
        {
            return;
        }
        // A thrown exception leaves the postfix and reaches the caller of the stock routine.
        if (__result.Count != __state.Expected.Count)
        {
            throw new InvalidOperationException(
                "Engine grouping changed the number of delta-v fuel groups");
        }
        for (int index = 0; index < __result.Count; index++)
        {
            DeltaVEngineResourcePartInfo actual = __result[index];
            DeltaVEngineResourcePartInfo expected = __state.Expected[index];
            // Tanks must be the same objects in the same positions, not merely equal.
            if (!ReferenceEquals(actual.resourcePart, expected.resourcePart) ||
                actual.resourceIdsUsed.Count != expected.resourceIdsUsed.Count)
            {
                throw new InvalidOperationException(
                    "Engine grouping changed delta-v tank order");
            }
            for (int used = 0; used < actual.resourceIdsUsed.Count; used++)
            {
                if (actual.resourceIdsUsed[used] != expected.resourceIdsUsed[used])
                {
                    throw new InvalidOperationException(
                        "Engine grouping changed delta-v propellant order");
                }
            }
        }
        foreach (ResourceState resource in __state.Resources)
        {
            // Comparing raw bits is stricter than ==. For example, 0.0 and -0.0 count as
            // different.
            if (BitConverter.DoubleToInt64Bits(resource.After) !=
                BitConverter.DoubleToInt64Bits(resource.Resource.amount))
            {
                throw new InvalidOperationException(
                    "Engine grouping changed a simulation resource amount");
            }
        }
        // A line such as 8, 2, 3, 40 means 8 stock engines, 2 kept, 3 fuel groups and 40 resources
        // verified.
        proof.WriteLine(__state.Before + "\t" + __state.After + "\t" +
            __result.Count + "\t" + __state.Resources.Count);
        proof.Flush();
        // After three checks, later calls skip verification even while the file stays open.
        remainingProofs--;
    }

    // Preserves both stock order and branch/crossfeed instance boundaries.
    private static List<DeltaVEngineInfo> Filter(List<DeltaVEngineInfo> engines)
    {
        // prototype is the last kept engine, so only runs of consecutive matches collapse. For
        // engines A, B, C, D where B matches A, C differs and D matches A but not C, the result is
        // A, C, D.
        DeltaVEngineInfo prototype = engines[0];
        HashSet<Part> network = Network(prototype);
        if (network == null)
        {
            return null;
        }
        // recipients stays null until the first duplicate, so a null result means no change.
        List<DeltaVEngineInfo> recipients = null;
        for (int index = 1; index < engines.Count; index++)
        {
            DeltaVEngineInfo engine = engines[index];
            HashSet<Part> nextNetwork = Network(engine);
            if (nextNetwork == null)
            {
                // One engine without a usable network cancels all filtering for the call.
                return null;
            }
            // The networks must be the same HashSet object; equal contents in separate sets do not
            // count.
            bool duplicate = ReferenceEquals(network, nextNetwork) &&
                SameResources(prototype, engine);
            if (duplicate)
            {
                if (recipients == null)
                {
                    // Every engine before the first duplicate is kept, so all of them are copied.
                    recipients = new List<DeltaVEngineInfo>(index);
                    for (int copied = 0; copied < index; copied++)
                    {
                        recipients.Add(engines[copied]);
                    }
                }
                continue;
            }
            if (recipients != null)
            {
                recipients.Add(engine);
            }
            prototype = engine;
            network = nextNetwork;
        }
        return recipients;
    }

    private static HashSet<Part> Network(DeltaVEngineInfo engine)
    {
        Part part = engine == null || engine.partInfo == null ? null : engine.partInfo.part;
        // propellantInfo is checked here so that SameResources can index it without null checks.
        if (part == null || part.simulationCrossfeedPartSet == null ||
            engine.propellantInfo == null)
        {
            return null;
        }
        HashSet<Part> parts = part.simulationCrossfeedPartSet.GetParts();
        // An empty part set is treated like a missing one.
        return parts.Count == 0 ? null : parts;
    }

    private static bool SameResources(DeltaVEngineInfo first, DeltaVEngineInfo second)
    {
        if (first.propellantInfo.Count != second.propellantInfo.Count)
        {
            return false;
        }
        for (int index = 0; index < first.propellantInfo.Count; index++)
        {
            // Order matters: propellants with ids [x, y] do not match [y, x].
            if (first.propellantInfo[index].propellant.id !=
                second.propellantInfo[index].propellant.id)
            {
                return false;
            }
        }
        return true;
    }

    // Reverse-Harmony dispatch surface for the unmodified private routine.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static List<DeltaVEngineResourcePartInfo> RunStock(
        DeltaVStageInfo stage, List<DeltaVEngineInfo> engines)
    {
        // This is reached only if Install's reverse patch has not replaced the body.
        throw new NotSupportedException();
    }

    private sealed class ResourceState
    {
        internal PartResource Resource;
        /// <summary>
        /// Before holds the amount captured ahead of the stock run, and After holds the amount the
        /// stock run left.
        /// </summary>
        internal double Before;
        internal double After;
    }

    private struct State
    {
        internal long Started;
        /// <summary>
        /// Before and After are the engine counts written to the capture file.
        /// </summary>
        internal int Before;
        internal int After;
        internal List<DeltaVEngineResourcePartInfo> Expected;
        internal List<ResourceState> Resources;
    }
}
