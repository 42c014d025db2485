/*
 * Decides whether a named feature should run by checking for a loaded assembly named
 * "KSPCommunityFixes" and looking for a type in its Performance or BugFixes namespace that covers
 * that feature. When such a type exists, the feature is treated as unavailable and the skip is
 * logged once per feature name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal static class QuamevikCommunityOwnership {
    /// <summary>
    /// Feature names already logged; HashSet.Add returns false for repeats, so each skip message is
    /// written at most once.
    /// </summary>
    private static readonly HashSet<string> reported = new HashSet<string>();

    internal static Assembly Installed {
        // Scans all loaded assemblies on every access and yields null when none has this simple
        // name.
        get { return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "KSPCommunityFixes"); }
    }

    internal static bool Available(string feature) {
        var assembly = Installed;
        if (assembly == null) {
            // With no such assembly loaded nothing can overlap, so every feature stays enabled.
            return true;
        }
        string module;
        switch (feature) {
            case "Stock.DdsDirectUpload":
            case "Stock.DdsPrefetch":
            case "Stock.PngPipeline":
            case "Stock.DatabaseChildWaitDrain":
            case "Stock.DatabaseReadyAsyncDrain":
            case "Stock.DatabaseFrameBudget":
                module = "KSPCFFastLoader";
                break;
            case "Stock.DlcLz4Cache":
            case "Stock.DlcEarlyPreparation":
            case "Stock.DlcFileLoad":
                module = "ExpansionBundlePreload";
                break;
            case "Stock.ExhaustSync":
                module = "OptimizedModuleRaycasts";
                break;
            case "Stock.PqsNoisePreparation":
                module = "ScatterDistribution";
                break;
            default:
                // Feature names without a mapping are always reported as available.
                return true;
        }
        // For example, "Stock.ExhaustSync" maps to OptimizedModuleRaycasts; if neither namespace
        // holds that type, the feature stays enabled.
        if (assembly.GetType("KSPCommunityFixes.Performance." + module) == null
            && assembly.GetType("KSPCommunityFixes.BugFixes." + module) == null) {
            return true;
        }
        if (reported.Add(feature)) {
            Debug.Log("[QUAMEVIK KSPCF] " + feature + " skipped because the upstream package provides " + module);
        }
        return false;
    }
}
