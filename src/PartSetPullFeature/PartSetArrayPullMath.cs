/*
 * Recomputes a priority-ordered fuel withdrawal over a PartSet's resource groups, so the result
 * can replace the stock request or be checked against it. ProcessPriority walks the groups, sums
 * each one through AddContents, and pulls fuel through Transfer. Transfer updates plain Part
 * resources directly via FuelPullMath.Pull and otherwise calls Part.TransferResource. AddContents
 * reads the list's backing array through a delegate that BindItems builds once at type
 * initialization, and uses ordinary list indexing when that field can't be bound.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

internal static class PartSetArrayPullMath
{
    /// <summary>
    /// Null when the backing field can't be bound; both AddContents and HasDirectStorage check this
    /// before relying on it.
    /// </summary>
    static readonly Func<List<PartResource>, PartResource[]> ReadItems = BindItems();

    internal static double ProcessPriority(
        Part requester, PartSet.ResourcePrioritySet resources, double demand, bool inlineTransfer)
    {
        var lists = resources.lists;
        double amount = demand;
        // Groups are visited from the last list to the first, and amount tracks what is still
        // owed.
        for (int p = lists.Count - 1; p >= 0; p--) {
            var list = lists[p];
            double contents = AddContents(list, 0);
            if (contents == 0) {
                continue;
            }
            // When a group holds more than is owed, each tank gives in proportion to its contents.
            // With 10 owed and tanks of 30 and 10, share is -0.25, so the inline path pulls 7.5
            // and 2.5 and amount drops to 0.
            if (contents > amount) {
                double share = -amount / contents;
                double transferred = 0;
                for (int i = list.Count - 1; i >= 0; i--) {
                    PartResource resource = list[i];
                    transferred += Transfer(requester, resource, share * resource.amount, inlineTransfer);
                }
                double remaining = amount - transferred;
                // If the proportional pass moved anything, the group is finished; control falls
                // through to the per-tank pass below only when it moved nothing.
                if (remaining != amount) {
                    amount = remaining;
                    if (amount <= requester.resourceRequestRemainingThreshold) {
                        break;
                    }
                    continue;
                }
                amount = remaining;
            }
            double subtotal = 0;
            for (int i = list.Count - 1; i >= 0; i--) {
                // Each tank is asked for the full original demand. With 10 owed and a first tank
                // of 6, the inline path pulls 6, leaving 4, and the next tank is tried.
                subtotal += Transfer(requester, list[i], 0 - demand, inlineTransfer);
                double left = amount - subtotal;
                if (left <= requester.resourceRequestRemainingThreshold) {
                    return demand - left;
                }
            }
            amount -= subtotal;
        }
        return demand - amount;
    }

    internal static bool HasDirectStorage {
        get { return ReadItems != null; }
    }

    /// <summary>
    /// Builds a delegate that loads the private _items array of List&lt;PartResource&gt;. The
    /// DynamicMethod is owned by the list type with visibility checks skipped, so the private field
    /// can be read; it returns null if the field is absent or has another type.
    /// </summary>
    static Func<List<PartResource>, PartResource[]> BindItems()
    {
        var type = typeof(List<PartResource>);
        var field = type.GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic);
        if (field == null || field.FieldType != typeof(PartResource[])) {
            return null;
        }
        var method = new System.Reflection.Emit.DynamicMethod("ReadFuelGroupItems",
            typeof(PartResource[]), new[] { type }, type, true);
        var il = method.GetILGenerator();
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        il.Emit(System.Reflection.Emit.OpCodes.Ldfld, field);
        il.Emit(System.Reflection.Emit.OpCodes.Ret);
        return (Func<List<PartResource>, PartResource[]>)
            method.CreateDelegate(typeof(Func<List<PartResource>, PartResource[]>));
    }

    /// <summary>
    /// Both branches add from the last index down, so the floating-point sum is the same whichever
    /// path runs; only indices below Count are read from the backing array.
    /// </summary>
    static double AddContents(List<PartResource> group, double sum)
    {
        int i = group.Count - 1;
        if (ReadItems == null) {
            for (; i >= 0; i--) {
                sum += group[i].amount;
            }
            return sum;
        }
        var items = ReadItems(group);
        for (; i >= 0; i--) {
            sum += items[i].amount;
        }
        return sum;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    static double Transfer(Part requester, PartResource resource, double amount, bool inlineTransfer)
    {
        Part part = resource.part;
        // The direct update is taken only for withdrawals on parts whose exact runtime type is
        // Part; every other case goes through Part.TransferResource.
        if (inlineTransfer && amount < 0 && resource.info != null && !ReferenceEquals(part, null) &&
            part.GetType() == typeof(Part)) {
            int mode = (int)resource.flowMode;
            // Modes 0 and 2 are the values Install confirms for None and In, and these give
            // nothing.
            if (mode == 0 || mode == 2) {
                return 0;
            }
            double remaining;
            double pulled = FuelPullMath.Pull(amount, resource.amount, mode, out remaining);
            resource.amount = remaining;
            return pulled;
        }
        return part.TransferResource(resource, amount, requester, true);
    }
}

internal static class FuelPullMath
{
    /// <summary>
    /// Takes a negative demand and returns the positive amount given: demand -3 from 5 returns 3
    /// and leaves 2, while demand -8 from 5 returns 5 and leaves 0. Modes 0 and 2 give nothing and
    /// leave contents unchanged.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static double Pull(double demand, double contents, int mode, out double remaining)
    {
        remaining = contents;
        if (mode == 0 || mode == 2) {
            return 0;
        }
        double negative = -demand;
        if (negative >= contents) {
            remaining = 0;
            return contents;
        }
        remaining = contents - negative;
        return negative;
    }
}
