/*
 * Patches a mesh preloader's iterator so the file list it scans leaves out this mod's PluginData
 * folder and one Waterfall binary. At startup the component finds the preloader's Run iterator and
 * stores both full paths in static fields that the filter reads later. It then installs a
 * transpiler on the iterator's MoveNext and destroys itself. The transpiler swaps the single
 * Directory.GetFiles call for MeshFiles, which has the same signature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace StockOverEngineering
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class KopernicusPrivateFiles : MonoBehaviour
    {
        private static string privateDataDirectory;
        private static string waterfallPayload;

        private void Awake()
        {
            Type preloader = AccessTools.TypeByName("Kopernicus.RuntimeUtility.MeshPreloader");
            MethodInfo run = preloader == null
                ? null : AccessTools.DeclaredMethod(preloader, "Run", Type.EmptyTypes);
            if (run != null && run.ReturnType == typeof(IEnumerator))
            {
                MethodInfo next = AccessTools.EnumeratorMoveNext(run);
                if (next != null)
                {
                    string root = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath,
                        "GameData/KerbalOverEngineering/PluginData"));
                    // Combining with an empty string keeps the root. The appended separator makes
                    // the prefix test match only files inside that folder, not a sibling such as
                    // PluginData2.
                    privateDataDirectory = Path.Combine(root, "")
                        + Path.DirectorySeparatorChar;
                    waterfallPayload = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath,
                        "GameData/Waterfall/Plugins/WaterfallMaterialBatch.bin"));
                    Harmony harmony = new Harmony("StockOverEngineering.Kopernicus.PrivateFiles");
                    harmony.Patch(next, transpiler: new HarmonyMethod(
                        typeof(KopernicusPrivateFiles), "RouteFiles"));
                }
            }
            // Only this component is removed; the static paths and the patch stay in place for
            // later iterations.
            UnityEngine.Object.Destroy(this);
        }

        private static IEnumerable<CodeInstruction> RouteFiles(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo source = typeof(Directory).GetMethod("GetFiles", new[] { typeof(string),
                typeof(string), typeof(SearchOption) });
            // MeshFiles takes the same three arguments and returns the same type, so swapping the
            // operand leaves the stack unchanged.
            CodeInstruction[] calls = code.Where(item => item.Calls(source)).ToArray();
            // Never guess another load site after upstream drift.
            if (calls.Length == 1)
                calls[0].operand = AccessTools.DeclaredMethod(typeof(KopernicusPrivateFiles),
                    "MeshFiles");
            return code;
        }

        /// <summary>
        /// Example: 12 files listed with 2 under the private folder log 2 and return the other 10.
        /// The log line is written on every call, even when nothing is excluded.
        /// </summary>
        private static string[] MeshFiles(string directory, string pattern, SearchOption options)
        {
            string[] all = Directory.GetFiles(directory, pattern, options);
            string[] meshes = Array.FindAll(all, file =>
                !IsPrivatePayload(Path.GetFullPath(file)));
            Debug.Log("[QUAMEVIK Kopernicus] excluded private files="
                + (all.Length - meshes.Length));
            return meshes;
        }

        /// <summary>
        /// Both tests ignore case and compare full paths.
        /// </summary>
        private static bool IsPrivatePayload(string path)
        {
            if (path.StartsWith(privateDataDirectory, StringComparison.OrdinalIgnoreCase))
                return true;
            return path.Equals(waterfallPayload, StringComparison.OrdinalIgnoreCase);
        }
    }
}
