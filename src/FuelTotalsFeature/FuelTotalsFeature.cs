/*
 * Swaps the tail of PartSet's connected-resource totals method for a direct sum over its priority
 * lists. Install finds the stock method and stops if it is already patched, if the private array
 * reader could not be built, or if the SHA-256 of its IL differs from the tested hash. Only then
 * does it create the Harmony instance. SetEnabled adds or removes the transpiler, so it relies on
 * a successful Install having set harmony and target. Rewrite keeps the opening instructions that
 * store the list set in local 0, then calls Accumulate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;

internal static class FuelTotalsMath
{
    /// <summary>
    /// Null when the field lookup fails, and Available reports this to Install.
    /// </summary>
    private static readonly Func<List<PartResource>, PartResource[]> ReadItems = Bind();

    internal static bool Available => ReadItems != null;

    /// <summary>
    /// Adds to the caller's running totals instead of resetting them. When pulling, amount gains
    /// stored quantity; otherwise it gains free space, so a resource holding 30 of 100 adds 70 to
    /// amount and 100 to capacity.
    /// </summary>
    internal static void Accumulate(PartSet.ResourcePrioritySet resources, bool pulling, ref double amount, ref double capacity)
    {
        if (resources == null) return;
        List<List<PartResource>> lists = resources.lists;
        for (int i = lists.Count - 1; i >= 0; i--)
        {
            List<PartResource> resourceList = lists[i];
            // The loop is bounded by Count, not by the backing array's length, because that array
            // can have unused slots past Count.
            int index = resourceList.Count;
            PartResource[] items = ReadItems(resourceList);
            if (pulling)
            {
                while (index-- > 0)
                {
                    PartResource resource = items[index];
                    amount += resource.amount;
                    capacity += resource.maxAmount;
                }
            }
            else
            {
                while (index-- > 0)
                {
                    PartResource resource = items[index];
                    amount += resource.maxAmount - resource.amount;
                    capacity += resource.maxAmount;
                }
            }
        }
    }

    private static Func<List<PartResource>, PartResource[]> Bind()
    {
        Type type = typeof(List<PartResource>);
        // This is the backing array of List<T>; if it is absent or of another type, no reader is
        // built.
        FieldInfo field = type.GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic);
        if (field == null || field.FieldType != typeof(PartResource[])) return null;
        // Passing List<PartResource> as owner with skipVisibility true lets the emitted method
        // load the private field.
        DynamicMethod method = new DynamicMethod("ReadFuelTotalItems", typeof(PartResource[]), new Type[] { type }, type, true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, field);
        il.Emit(OpCodes.Ret);
        return (Func<List<PartResource>, PartResource[]>)method.CreateDelegate(typeof(Func<List<PartResource>, PartResource[]>));
    }
}

public static class FuelTotalsFeature
{
    private const string Owner = "quamevik.stock.fuel-totals";
    private const string TestedBody = "76D5C1168432CC54D13CCDA36D68873C75986E94A5EC9B73D8F192EBFF2F68B2";
    private const string StockMethod = "GetConnectedResourceTotals";
    private static Harmony harmony;
    private static MethodInfo target;
    private static bool enabled;

    public static string Install()
    {
        Type doubleRef = typeof(double).MakeByRefType();
        target = AccessTools.DeclaredMethod(typeof(PartSet), StockMethod,
            new Type[] { typeof(int), doubleRef, doubleRef, typeof(bool), typeof(bool) });
        if (target == null || Harmony.GetPatchInfo(target) != null || !FuelTotalsMath.Available) return "Stock fuel totals unavailable";
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives uppercase hex, and removing the dashes makes it comparable to
            // TestedBody.
            string body = BitConverter.ToString(sha.ComputeHash(target.GetMethodBody().GetILAsByteArray())).Replace("-", "");
            if (body != TestedBody) return "Unrecognized stock totals method";
        }
        harmony = new Harmony(Owner);
        return "Installed";
    }

    public static void SetEnabled(bool value)
    {
        // A repeated call with the same value does nothing, so the transpiler is never applied
        // twice.
        if (enabled == value) return;
        if (value) harmony.Patch(target, transpiler: new HarmonyMethod(typeof(FuelTotalsFeature), "Rewrite"));
        else harmony.Unpatch(target, HarmonyPatchType.Transpiler, Owner);
        enabled = value;
    }

    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> original)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(original);
        MethodInfo list = AccessTools.DeclaredMethod(typeof(PartSet), "GetOrCreateList",
            new Type[] { typeof(int), typeof(bool), typeof(bool) });
        // If the instruction count or either anchor does not match, the IL is returned unchanged
        // and the stock behavior stays.
        if (code.Count != 99 || !code[12].Calls(list) || code[15].opcode != OpCodes.Stloc_0) return code;

        // A fresh copy of instruction 10 becomes Accumulate's pulling argument.
        CodeInstruction pulling = new CodeInstruction(code[10].opcode, code[10].operand);
        code.RemoveRange(16, code.Count - 16);
        code.Add(new CodeInstruction(OpCodes.Ldloc_0));
        code.Add(pulling);
        // In this instance method argument 0 is this and argument 1 the int, so arguments 2 and 3
        // are the caller's ref doubles.
        code.Add(new CodeInstruction(OpCodes.Ldarg_2));
        code.Add(new CodeInstruction(OpCodes.Ldarg_3));
        code.Add(new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(FuelTotalsMath), "Accumulate")));
        code.Add(new CodeInstruction(OpCodes.Ret));
        return code;
    }
}
