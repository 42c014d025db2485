/*
 * Decides whether a named optimization should run when a loaded assembly named KSPCommunityFixes
 * already supplies a counterpart. Available maps each known feature name to one type name and
 * looks for that type in two namespaces of that assembly. It returns false only when the type is
 * found, logging the skip once per feature; unknown features or an absent assembly give true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>Keeps KSPCF as the single owner of shared optimizations inside the composite QUAMEVIK load.</summary>
internal static class QuamevikCommunityOwnership {
    /// <summary>
    /// HashSet.Add returns false for a feature already logged, which suppresses repeat log lines.
    /// </summary>
    private static readonly HashSet<string> reported=new HashSet<string>();
    internal static Assembly Installed {
        // Scans the loaded assemblies on every access and yields null when none has that simple
        // name.
        get { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name=="KSPCommunityFixes"); }
    }
    internal static bool Available(string feature) {
        Assembly community=Installed;
        if(community==null) return true;
        string expected;
        switch(feature) {
            case "Stock.DdsDirectUpload":
            case "Stock.DdsPrefetch":
            case "Stock.PngPipeline":
            case "Stock.DatabaseChildWaitDrain":
            case "Stock.DatabaseReadyAsyncDrain":
            case "Stock.DatabaseFrameBudget":
                expected="KSPCFFastLoader";
                break;
            case "Stock.DlcLz4Cache":
            case "Stock.DlcEarlyPreparation":
            case "Stock.DlcFileLoad":
                expected="ExpansionBundlePreload";
                break;
            case "Stock.ExhaustSync":
                expected="OptimizedModuleRaycasts";
                break;
            case "Stock.PqsNoisePreparation":
                expected="ScatterDistribution";
                break;
            default:
                return true;
        }
        // Tries the Performance namespace, then BugFixes; for example, "Stock.ExhaustSync" is
        // given up only when OptimizedModuleRaycasts exists in one of them.
        if(community.GetType("KSPCommunityFixes.Performance."+expected)==null &&
           community.GetType("KSPCommunityFixes.BugFixes."+expected)==null) return true;
        if(reported.Add(feature)) Debug.Log("[QUAMEVIK KSPCF] "+feature+" skipped because the upstream package provides "+expected);
        return false;
    }
}
