/*
 * Patches PartSet.ProcessRequest with Harmony so that simulated priority pulls can be routed to
 * PartSetArrayPullMath and checked against the stock code. Install adds a prefix and postfix that
 * time every 64th eligible call on each thread, and SetEnabled adds or removes a transpiler that
 * tries TryRun before the stock body. Between StartCapture and StopCapture, TryRun declines so the
 * stock body runs, and End replays sampled requests with the replacement math until 64 are
 * verified. It throws if the result or any tank amount differs bit for bit. Install must succeed
 * before SetEnabled, because both use the same Harmony instance and target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using UnityEngine;

public static class PartSetPullFeature
{
    /// <summary>
    /// Carried from Begin to End: Start is nonzero only for sampled calls, and Items and Before
    /// hold a snapshot only while a capture still needs verified requests.
    /// </summary>
    struct State { internal long Start; internal PartResource[] Items; internal double[] Before; }
    const string Owner = "ralnotra.research.partset-simulated-pull";
    static Harmony harmony;
    static MethodInfo target;
    static bool enabled;
    static string proof;
    static long verifiedRequests, verifiedAmounts, applied;
    static long measured, ticks;
    /// <summary>
    /// Per-thread count of eligible calls, so that only every 64th one is sampled.
    /// </summary>
    [ThreadStatic] static uint calls;

    public static string Install()
    {
        target = AccessTools.DeclaredMethod(typeof(PartSet), "ProcessRequest",
            new[] { typeof(Part), typeof(PartSet.ResourcePrioritySet), typeof(double),
                typeof(bool), typeof(bool), typeof(bool) });
        var transfer = AccessTools.DeclaredMethod(typeof(Part), "TransferResource",
            new[] { typeof(PartResource), typeof(double), typeof(Part), typeof(bool) });
        foreach (var original in new[] { target, transfer }) {
            // Refuses to install if either method is missing or already carries patches from
            // anyone.
            if (original == null || Harmony.GetPatchInfo(original) != null) {
                return "Stock fuel processing unavailable or owned";
            }
        }
        // Transfer and FuelPullMath.Pull hard-code 0 and 2 for these modes, so installation stops
        // if the enum disagrees.
        if (Convert.ToInt32(Enum.Parse(typeof(PartResource.FlowMode), "None")) != 0 ||
            Convert.ToInt32(Enum.Parse(typeof(PartResource.FlowMode), "In")) != 2) {
            return "Unexpected stock fuel flow modes";
        }
        var type = typeof(PartSetPullFeature);
        harmony = new Harmony(Owner);
        harmony.Patch(target,
            prefix: new HarmonyMethod(type, "Begin"),
            postfix: new HarmonyMethod(type, "End"));
        return "Installed";
    }

    public static string Backend()
    {
        return "Ordered exact simulated withdrawals with direct stock part updates";
    }

    public static long Applications()
    {
        return applied;
    }

    public static long[] ReadCounters()
    {
        return new[] { measured, ticks, 0L, 0L };
    }

    public static void SetEnabled(bool value)
    {
        if (enabled == value) {
            return;
        }
        if (value) {
            // Only the transpiler is added or removed here; the timing prefix and postfix stay in
            // place.
            harmony.Patch(target,
                transpiler: new HarmonyMethod(typeof(PartSetPullFeature), "Rewrite"));
        } else {
            harmony.Unpatch(target, HarmonyPatchType.Transpiler, Owner);
        }
        enabled = value;
        if (value) {
            UnityEngine.Debug.Log("[QUAMEVIK FuelArray] " + (PartSetArrayPullMath.HasDirectStorage
                ? "Direct read-only group sums enabled"
                : "List fallback enabled"));
        }
    }

    public static void StartCapture(string path)
    {
        proof = path;
        verifiedRequests = verifiedAmounts = 0;
    }

    public static void StopCapture()
    {
        // Writes a tab-separated header and one row of counts to the path StartCapture set.
        File.WriteAllText(proof,
            "requests\tamounts\n" + verifiedRequests + "\t" + verifiedAmounts + "\n");
        proof = null;
    }

    static bool Eligible(Part requester, PartSet.ResourcePrioritySet resources, double demand,
        bool priority, bool pulling, bool simulated)
    {
        return simulated && priority && pulling && demand > 0 &&
            !ReferenceEquals(resources, null) && !ReferenceEquals(requester, null);
    }

    static void Begin(Part __0, PartSet.ResourcePrioritySet __1, double __2, bool __3, bool __4,
        bool __5, out State __state)
    {
        __state = default(State);
        // Because || short-circuits, calls advances only for eligible requests, and only those
        // whose low six bits are zero after incrementing are sampled.
        if (!Eligible(__0, __1, __2, __3, __4, __5) || (++calls & 63) != 0) {
            return;
        }
        __state.Start = Stopwatch.GetTimestamp();
        if (proof == null) {
            if (enabled) {
                Interlocked.Increment(ref applied);
            }
        } else if (verifiedRequests < 64) {
            // The snapshot follows the lists in order, and Before shares the indexing of Items so
            // End can restore each tank.
            var items = new List<PartResource>();
            foreach (var list in __1.lists) {
                items.AddRange(list);
            }
            __state.Items = items.ToArray();
            __state.Before = Array.ConvertAll(__state.Items, resource => resource.amount);
        }
    }

    static void End(Part __0, PartSet.ResourcePrioritySet __1, double __2, State __state, double __result)
    {
        // Elapsed time covers whichever body ran, stock or replacement.
        if (__state.Start != 0) {
            Interlocked.Increment(ref measured);
            Interlocked.Add(ref ticks, Stopwatch.GetTimestamp() - __state.Start);
        }
        var items = __state.Items;
        if (items == null) {
            return;
        }
        // The stock outcome is saved in after, tanks are rewound to Before, and the replacement
        // runs on the same inputs. The finally block puts the stock amounts back whether the
        // comparison passes or throws.
        var after = Array.ConvertAll(items, resource => resource.amount);
        try {
            for (int i = 0; i < items.Length; i++) {
                items[i].amount = __state.Before[i];
            }
            double replayed = PartSetArrayPullMath.ProcessPriority(__0, __1, __2, true);
            // Comparing raw bits treats any rounding difference, and even -0 against 0, as a
            // mismatch.
            if (BitConverter.DoubleToInt64Bits(replayed) != BitConverter.DoubleToInt64Bits(__result)) {
                throw new InvalidOperationException("Faster fuel request differs from stock");
            }
            for (int i = 0; i < items.Length; i++) {
                if (BitConverter.DoubleToInt64Bits(items[i].amount) !=
                    BitConverter.DoubleToInt64Bits(after[i])) {
                    throw new InvalidOperationException("Faster fuel amount differs from stock");
                }
            }
            verifiedRequests++;
            verifiedAmounts += items.Length;
        } finally {
            for (int i = 0; i < items.Length; i++) {
                items[i].amount = after[i];
            }
        }
    }

    static bool TryRun(Part requester, PartSet.ResourcePrioritySet resources, double demand,
        bool priority, bool pulling, bool simulated, out double result)
    {
        result = 0;
        // During a capture this declines, so the stock body runs and End can compare against it.
        if (!Eligible(requester, resources, demand, priority, pulling, simulated) || proof != null) {
            return false;
        }
        result = PartSetArrayPullMath.ProcessPriority(requester, resources, demand, true);
        return true;
    }

    static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> original, ILGenerator generator)
    {
        var body = new List<CodeInstruction>(original);
        // The fallback label is placed on the first original instruction, so only an entry that
        // opens no exception block is accepted.
        if (body.Count == 0 || body[0].blocks.Count != 0) {
            throw new InvalidOperationException("Unexpected ProcessRequest entry");
        }
        var fallback = generator.DefineLabel();
        var result = generator.DeclareLocal(typeof(double));
        body[0].labels.Add(fallback);

        // Argument 0 is the instance, so arguments 1 to 6 are the six parameters, and argument 6
        // is the one Eligible treats as simulated. A false value jumps straight to the stock body
        // without calling TryRun.
        yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)6);
        yield return new CodeInstruction(OpCodes.Brfalse, fallback);
        yield return new CodeInstruction(OpCodes.Ldarg_1);
        yield return new CodeInstruction(OpCodes.Ldarg_2);
        yield return new CodeInstruction(OpCodes.Ldarg_3);
        yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)4);
        yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)5);
        yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)6);
        yield return new CodeInstruction(OpCodes.Ldloca, result);
        yield return new CodeInstruction(OpCodes.Call,
            AccessTools.DeclaredMethod(typeof(PartSetPullFeature), "TryRun"));
        yield return new CodeInstruction(OpCodes.Brfalse, fallback);
        // On success the computed result is returned and the stock body is skipped.
        yield return new CodeInstruction(OpCodes.Ldloc, result);
        yield return new CodeInstruction(OpCodes.Ret);

        foreach (var instruction in body) {
            yield return instruction;
        }
    }
}
