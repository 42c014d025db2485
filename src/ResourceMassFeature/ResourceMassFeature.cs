/*
 * Patches the stock Part.GetResourceMass(out double) with Harmony, timing it and optionally
 * rewriting its resource loop. Install must run first: it resolves the target and attaches either
 * sampling prefix/postfix hooks or, in replay mode, a counting prefix only. SetEnabled then adds
 * or removes the Rewrite transpiler. While it is on, each hook call bumps the applications
 * counter. The static counters are shared by all hooks and read back through Applications and
 * ReadCounters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

public static class ResourceMassFeature
{
    private const string Id = "ralnotra.research.resource-mass-list";
    /// <summary>
    /// Read once at type initialisation, so changing the environment variable later has no effect.
    /// </summary>
    private static readonly bool Offline =
        Environment.GetEnvironmentVariable("RALNOTRA_RESOURCE_MASS_REPLAY") == "1";
    private static MethodInfo target;
    private static Harmony harmony;
    private static bool enabled;
    /// <summary>
    /// Unsigned, so it wraps at overflow instead of going negative; only its low six bits are used.
    /// </summary>
    private static uint calls;
    private static long samples;
    private static long ticks;
    private static long applications;

    public static string Install()
    {
        target = AccessTools.DeclaredMethod(
            typeof(Part),
            "GetResourceMass",
            new[] { typeof(double).MakeByRefType() });
        // Any existing patch info, including from another Harmony instance, makes installation
        // back off rather than stack patches.
        if (target == null || Harmony.GetPatchInfo(target) != null) return "Stock resource-mass method unavailable or already owned";
        harmony = new Harmony(Id);
        // Replay mode skips the timing prefix and postfix, and only counts applications.
        if (!Offline)
        {
            Type type = typeof(ResourceMassFeature);
            harmony.Patch(
                target,
                new HarmonyMethod(type, "Begin"),
                new HarmonyMethod(type, "End"));
        }
        else
            harmony.Patch(target, new HarmonyMethod(typeof(ResourceMassFeature), "Applied"));
        return "Installed";
    }
    public static string Backend() { return "Keep one ordered stock resource list per mass-and-heat calculation"; }
    public static long Applications() { return applications; }
    public static long[] ReadCounters() { return new long[] { samples, ticks, 0, 0 }; }

    public static void SetEnabled(bool value)
    {
        // Repeated calls with the same value are no-ops, so the transpiler is never patched in
        // twice.
        if (enabled == value) return;
        if (value)
            harmony.Patch(target, transpiler: new HarmonyMethod(
                typeof(ResourceMassFeature), "Rewrite"));
        else
            harmony.Unpatch(target, HarmonyPatchType.Transpiler, Id);
        enabled = value;
    }

    private static void Begin(out long __state)
    {
        if (enabled) applications++;
        // Every 64th call stores a timestamp (e.g. calls 64, 128); the rest store 0, which End
        // treats as "not sampled".
        __state = (++calls & 63u) == 0u ? Stopwatch.GetTimestamp() : 0;
    }
    private static void Applied() { if (enabled) applications++; }
    private static void End(long __state)
    {
        if (__state == 0) return;
        ticks += Stopwatch.GetTimestamp() - __state;
        samples++;
    }

    /// <summary>
    /// Rewrites the loop so the loop test fetches the resource dictionary's backing
    /// List&lt;PartResource&gt; once into a new local. The body then indexes that local instead of
    /// calling Resources and the indexer again.
    /// </summary>
    private static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> original,
        ILGenerator generator)
    {
        var code = new List<CodeInstruction>(original);
        MethodInfo resources = AccessTools.DeclaredPropertyGetter(typeof(Part), "Resources");
        MethodInfo count = AccessTools.DeclaredPropertyGetter(typeof(PartResourceList), "Count");
        MethodInfo item = AccessTools.DeclaredMethod(
            typeof(PartResourceList), "get_Item", new[] { typeof(int) });
        FieldInfo list = AccessTools.DeclaredField(typeof(PartResourceList), "dict");
        Type takenType = typeof(List<PartResource>);
        MethodInfo taken = AccessTools.DeclaredPropertyGetter(
            typeof(DictionaryValueList<int, PartResource>), "ValuesList");
        MethodInfo takenCount = takenType.GetProperty("Count").GetGetMethod();
        MethodInfo taken_item = takenType.GetProperty("Item").GetGetMethod();
        if (resources == null || count == null || item == null || list == null ||
            taken == null || taken.ReturnType != takenType)
            throw new InvalidOperationException("Unknown resource-list layout");

        int first = code.FindIndex(i => i.Calls(resources));
        int second = code.FindLastIndex(i => i.Calls(resources));
        int loopTest = code.FindIndex(i => i.Calls(count));
        int read = code.FindIndex(i => i.Calls(item));
        // Pins the exact stock shape: Resources, dup, pop, then Count; one Count, one indexer and
        // two Resources calls. The second Resources call is preceded by ldarg_0 and carries no
        // labels or blocks, because it is deleted.
        if (first <= 0 || second <= first || read <= second || loopTest != first + 3 ||
            code.FindAll(i => i.Calls(resources)).Count != 2 ||
            code.FindAll(i => i.Calls(count)).Count != 1 ||
            code.FindAll(i => i.Calls(item)).Count != 1 ||
            code[first + 1].opcode != OpCodes.Dup || code[first + 2].opcode != OpCodes.Pop ||
            code[second - 1].opcode != OpCodes.Ldarg_0 ||
            code[second].labels.Count != 0 || code[second].blocks.Count != 0)
            throw new InvalidOperationException("Unexpected stock resource-mass loop");

        LocalBuilder held = generator.DeclareLocal(takenType);
        code[read].operand = taken_item;
        code[read].opcode = OpCodes.Callvirt;
        // Replaces the "this" load so the stored list sits where Resources' result used to be.
        code[second - 1].opcode = OpCodes.Ldloc;
        code[second - 1].operand = held;
        code.RemoveAt(second);

        CodeInstruction countCall = code[loopTest];
        var field = new CodeInstruction(OpCodes.Ldfld, list);
        // Moving the Count call's labels and exception blocks keeps loop branches landing on the
        // first replacement instruction.
        field.labels.AddRange(countCall.labels);
        field.blocks.AddRange(countCall.blocks);
        code.RemoveAt(loopTest);
        // Stack trace: the list object becomes dict, then ValuesList. It is duplicated, one copy
        // saved in held, and the other consumed by List.Count for the loop comparison.
        code.InsertRange(loopTest, new[] {
            field,
            new CodeInstruction(OpCodes.Callvirt, taken),
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Stloc, held),
            new CodeInstruction(OpCodes.Callvirt, takenCount)
        });
        return code;
    }
}
