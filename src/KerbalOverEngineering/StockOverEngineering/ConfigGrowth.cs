/*
 * At startup, when the "loading" option is enabled and Harmony's assembly is present, loads
 * Harmony and patches the stock ConfigNode.ValueList.Add so its backing list grows faster. The
 * patch is an IL transpiler that finds the single `Capacity += listCapacitySteps` sequence in Add
 * and replaces its add instruction with a call to NextCapacity. NextCapacity takes the same two
 * stack values and keeps the stock step for small lists. From capacity 64 it grows by half
 * instead. Failures are logged as warnings rather than thrown out of Awake.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace StockOverEngineering
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class ConfigGrowth : MonoBehaviour
    {
        private void Awake()
        {
            // When the "loading" option is off, the addon disarms itself and installs nothing.
            if (!Quamevik.Menu.StartupOptions.Enabled("loading"))
            {
                Quamevik.Menu.StartupOptions.Disarm(this);
                return;
            }
            string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "000_Harmony", "0Harmony.dll");
            if (!File.Exists(path))
            {
                Debug.LogWarning("[StockOverEngineering] config-growth requires Harmony");
                return;
            }
            try
            {
                // Harmony is loaded before Install runs, since Install's body refers to Harmony
                // types.
                Assembly.LoadFrom(path);
                Debug.Log("[StockOverEngineering] config-growth " +
                    ConfigValueGrowthFeature.Install(null));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[StockOverEngineering] config-growth unavailable: " + e.Message);
            }
        }
    }
}
public static class ConfigValueGrowthFeature
{
    private const string Owner = "ralnotra.research.config-list-growth";
    internal static long AcceleratedGrowths;
    public static string Install(string output)
    {
        MethodInfo target = AccessTools.DeclaredMethod(typeof(ConfigNode.ValueList),
            "Add", new[] { typeof(ConfigNode.Value) });
        // An existing patch on Add from any owner makes this step back rather than stack a second
        // transpiler.
        if (target == null || Harmony.GetPatchInfo(target) != null)
            return "Stock ConfigNode.ValueList.Add unavailable or already owned";
        new Harmony(Owner).Patch(target,
            transpiler: new HarmonyMethod(
                typeof(ConfigValueGrowthFeature), nameof(Rewrite)));
        return "Installed";
    }
    internal static int NextCapacity(int capacity, int step)
    {
        // Only a step of 10 with capacity of at least 64 takes the faster path; capacity 40 gives
        // 50, capacity 64 gives 96.
        if (step != 10 || capacity < 64) return capacity + step;
        int increment = capacity >> 1;
        // The counter and the half-size increment apply only while capacity plus half still fits
        // in an int; past that, the plain step is added.
        if (capacity <= int.MaxValue - increment) AcceleratedGrowths++;
        return capacity + (capacity <= int.MaxValue - increment ?
            increment : step);
    }
    private static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> original)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(original);
        Type list = typeof(List<ConfigNode.Value>);
        MethodInfo setter = list.GetProperty("Capacity").GetSetMethod();
        MethodInfo getter = list.GetProperty("Capacity").GetGetMethod();
        FieldInfo steps = AccessTools.DeclaredField(
            typeof(ConfigNode.ValueList), "listCapacitySteps");
        // Exactly one setter call must exist, preceded by getter, dup, pop, ldarg.0, ldfld
        // listCapacitySteps and add. Any other shape throws, which Awake reports as a warning.
        int setCall = code.FindIndex(i => i.Calls(setter));
        // Stock shape: Capacity += listCapacitySteps;
        if (steps == null || setCall < 6 || code.FindLastIndex(
            i => i.Calls(setter)) != setCall ||
            code[setCall - 1].opcode != OpCodes.Add ||
            !code[setCall - 2].LoadsField(steps) || code[setCall - 3].opcode !=
            OpCodes.Ldarg_0 || code[setCall - 4].opcode != OpCodes.Pop ||
            code[setCall - 5].opcode != OpCodes.Dup ||
            !code[setCall - 6].Calls(getter))
            throw new InvalidOperationException(
                "Unexpected stock ConfigNode value-list resize");
        CodeInstruction addition = code[setCall - 1];
        // Swapping add for a call reuses the two values already on the stack, capacity then step,
        // as NextCapacity's arguments, so the setter receives its result.
        addition.opcode = OpCodes.Call;
        addition.operand = AccessTools.DeclaredMethod(
            typeof(ConfigValueGrowthFeature), nameof(NextCapacity));
        return code;
    }
}
