/*
 * Patches the stock Part.ModulesOnUpdate so that each OnUpdate dispatch reuses the module already
 * fetched for its isEnabled check, rather than indexing the module list a second time. Install
 * must succeed first, because it resolves the target and creates the Harmony instance that
 * SetEnabled uses. SetEnabled then either attaches a counting prefix and the IL rewrite, or
 * removes every patch held under Owner.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

public static class ModuleSlotFeature
{
    const string Owner = "stockoverengineering.module-slot";
    static System.Reflection.MethodInfo target;
    static Harmony harmony;
    static bool enabled;
    static long applications;

    public static string Install()
    {
        target = AccessTools.DeclaredMethod(typeof(Part), "ModulesOnUpdate", Type.EmptyTypes);
        // Refuses when any Harmony patch, from any owner, is already present on the method.
        if (target == null || Harmony.GetPatchInfo(target) != null)
            return "Stock module update is unavailable or already owned";
        harmony = new Harmony(Owner);
        return "Installed";
    }

    public static string Backend() { return "One stock slot read per OnUpdate dispatch"; }
    public static long Applications() { return applications; }
    public static long[] ReadCounters() { return new long[4]; }
    static void Applied() { applications++; }

    public static void SetEnabled(bool value)
    {
        // Repeating the current value does nothing, so the patches are never applied twice.
        if (enabled == value)
            return;
        if (value)
        {
            var patch = typeof(ModuleSlotFeature);
            // Applied is the prefix that counts each call and Rewrite is the transpiler; if
            // patching throws, everything under Owner is removed before rethrowing, so enabled
            // stays false.
            try { harmony.Patch(target, new HarmonyMethod(patch, "Applied"), null, new HarmonyMethod(patch, "Rewrite")); }
            catch { harmony.UnpatchAll(Owner); throw; }
        }
        else
            harmony.UnpatchAll(Owner);
        enabled = value;
    }

    static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> original,
        System.Reflection.Emit.ILGenerator generator)
    {
        var code = new List<CodeInstruction>(original);
        var getter = AccessTools.DeclaredMethod(typeof(PartModuleList), "get_Item", new[] { typeof(int) });
        var modules = AccessTools.DeclaredField(typeof(Part), "modules");
        var onUpdate = AccessTools.DeclaredMethod(typeof(PartModule), "OnUpdate");
        var wanted = AccessTools.DeclaredField(typeof(PartModule), "isEnabled");
        var reads = code.FindAll(operation => operation.Calls(getter));
        // Exactly three indexer reads are required, and only the first two are edited.
        if (reads.Count != 3 || modules == null || wanted == null || onUpdate == null)
            throw new InvalidOperationException("Unexpected stock module slot layout");

        int outerStart = code.IndexOf(reads[0]);
        int innerStart = code.IndexOf(reads[1]);
        // Both reads must match the exact stock shape: outer get_Item, dup, pop, ldfld isEnabled;
        // inner ldarg.0, ldfld modules, ldloc.1, get_Item, dup, pop, call OnUpdate.
        if (outerStart + 3 >= innerStart || innerStart < 3 || innerStart + 3 >= code.Count
            || code[outerStart + 1].opcode != System.Reflection.Emit.OpCodes.Dup
            || code[outerStart + 2].opcode != System.Reflection.Emit.OpCodes.Pop
            || !code[outerStart + 3].LoadsField(wanted)
            || code[innerStart - 3].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
            || !code[innerStart - 2].LoadsField(modules)
            || code[innerStart - 1].opcode != System.Reflection.Emit.OpCodes.Ldloc_1
            || code[innerStart + 1].opcode != System.Reflection.Emit.OpCodes.Dup
            || code[innerStart + 2].opcode != System.Reflection.Emit.OpCodes.Pop
            || !code[innerStart + 3].Calls(onUpdate))
            throw new InvalidOperationException("Unexpected stock module update path");

        var module = generator.DeclareLocal(typeof(PartModule));
        // Instructions are edited in place rather than removed, so labels attached to them stay
        // valid. The inner ldarg.0 becomes a load of the saved module, and the next three steps
        // become nops, which leaves [module] on the stack before the dup.
        code[innerStart - 3].opcode = System.Reflection.Emit.OpCodes.Ldloc;
        code[innerStart - 3].operand = module;
        for (int index = innerStart - 2; index <= innerStart; index++)
        {
            code[index].opcode = System.Reflection.Emit.OpCodes.Nop;
            code[index].operand = null;
        }
        // The outer pop becomes a store: after get_Item and dup the stack is [m, m], and storing
        // one copy leaves [m] for the isEnabled load.
        code[outerStart + 2].opcode = System.Reflection.Emit.OpCodes.Stloc;
        code[outerStart + 2].operand = module;
        return code;
    }
}
