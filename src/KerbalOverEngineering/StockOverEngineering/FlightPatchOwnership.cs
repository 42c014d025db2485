/*
 * Decides whether a feature may patch a method by checking what Harmony already has registered on
 * it. A null target is refused with a warning. A method that already carries patches is refused
 * and logged with each owner and patch method. The exception is when its only patch is one of two
 * expected postfixes, matched by owner id, assembly and full method name, which may coexist.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StockOverEngineering
{
    internal static class FlightPatchOwnership
    {
        internal static bool Available(MethodBase target, string feature)
        {
            if (target == null)
            {
                Debug.LogWarning("[QUAMEVIK Ownership] " + feature + " entry point unavailable");
                return false;
            }
            // Harmony returns null for a method nothing has patched, so the entry point is free.
            Patches patches = Harmony.GetPatchInfo(target);
            if (patches == null)
                return true;
            if (CanShareReviewedPostfix(target, patches))
            {
                Debug.Log("[QUAMEVIK Ownership] " + feature + " composed with KSPCommunityFixes");
                return true;
            }
            IEnumerable<string> owners = patches.Prefixes
                .Concat(patches.Postfixes)
                .Concat(patches.Transpilers)
                .Concat(patches.Finalizers)
                .Select(patch => patch.owner + ":" + patch.PatchMethod.DeclaringType
                    + "." + patch.PatchMethod.Name);
            Debug.Log("[QUAMEVIK Ownership] " + feature + " kept with " + string.Join(", ", owners));
            return false;
        }

        /// <summary>
        /// Example: Part.OnDestroy with exactly one postfix whose owner id and assembly name match,
        /// and whose declaring type plus method name equals expected, returns true. A prefix added
        /// to the same method makes it false.
        /// </summary>
        private static bool CanShareReviewedPostfix(MethodBase target, Patches patches)
        {
            string expected;
            if (target.DeclaringType == typeof(Part) && target.Name == "OnDestroy")
            {
                expected = "KSPCommunityFixes.Performance.MemoryLeaks"
                    + ".Part_OnDestroy_Postfix";
            }
            else if (target.DeclaringType == typeof(ModuleInventoryPart)
                && target.Name == "OnStart")
            {
                expected = "KSPCommunityFixes.UI.PAWCollapsedInventories"
                    + ".ModuleInventoryPart_OnStart_Postfix";
            }
            else
            {
                return false;
            }
            // Sharing is exact: any other patch kind or a second postfix refuses it.
            if (patches.Prefixes.Count != 0 || patches.Transpilers.Count != 0
                || patches.Finalizers.Count != 0 || patches.Postfixes.Count != 1)
            {
                return false;
            }
            Patch patch = patches.Postfixes[0];
            MethodInfo method = patch.PatchMethod;
            return patch.owner == "KSPCommunityFixes"
                && method.DeclaringType != null
                && method.DeclaringType.Assembly.GetName().Name == "KSPCommunityFixes"
                && method.DeclaringType.FullName + "." + method.Name == expected;
        }
    }
}
