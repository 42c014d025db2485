/*
 * Defers volumetric-only cloud layers while the main menu loads, and builds them when a gameplay
 * scene first updates the body, using Harmony patches on a cloud handler found by reflection.
 * Awake checks the handler's signatures and IL. It then patches layer application with a prefix
 * that records skipped config nodes, the per-body update with a postfix that replays them, and
 * unload with a prefix that drops the record. A weak table maps each handler to its deferred
 * layers, and a list keeps the same records in deferral order so their anchors can move. Replay
 * must leave both the body's list and the shared list in the order they would have had without
 * deferral.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class CloudMainMenuResidency : MonoBehaviour
{
    /// <summary>
    /// Deferral record for one handler: Anchor is its slot in the shared layer list, and Layers
    /// keeps the deferred nodes in the order they were skipped.
    /// </summary>
    private sealed class MenuBody
    {
        internal int Anchor;
        internal readonly List<DeferredLayer> Layers = new List<DeferredLayer>();
    }

    private sealed class DeferredLayer
    {
        /// <summary>
        /// Index is the length of the body's list at the moment this node was skipped. It counts
        /// only layers loaded before it, not earlier deferred ones.
        /// </summary>
        internal ConfigNode Node;
        internal int Index;
    }

    /// <summary>
    /// Keyed weakly by handler instance, so a record never keeps a handler alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, MenuBody> PartialBodies =
        new ConditionalWeakTable<object, MenuBody>();

    /// <summary>
    /// The same entries in deferral order, so an insertion can move the anchors it passes; a
    /// MenuBody holds no handler.
    /// </summary>
    private static readonly List<MenuBody> PendingBodies = new List<MenuBody>();

    /// <summary>
    /// Resolved once in Awake and read by every patch afterwards.
    /// </summary>
    private static MethodInfo apply, unload;
    private static FieldInfo bodyObjects;
    private static bool diagnostics;

    private void Awake()
    {
        Harmony harmony = new Harmony("ralnotra.resource-cloud-menus");
        try
        {
            // A return inside the try still reaches the finally block, so this component is
            // destroyed on every path.
            if (!Quamevik.Menu.StartupOptions.Enabled("eve-target-lifetime")) return;
            Type handler = AccessTools.TypeByName("Atmosphere.CelestialBodyCloudsHandler");
            Type renderer = AccessTools.TypeByName("Atmosphere.CloudsPQS");
            if (handler == null || renderer == null) return;

            apply = AccessTools.Method(handler, "ApplyConfigNode");
            MethodInfo update = AccessTools.Method(handler, "Update");
            unload = AccessTools.Method(handler, "UnloadBody");
            bodyObjects = AccessTools.Field(handler, "cloudsObjects");
            MethodInfo clone = AccessTools.Method(renderer, "ApplyToMainMenu");
            // Supported reads the static unload and bodyObjects fields, so they must be assigned
            // before this call.
            if (!Supported(apply, update, clone)) return;
            diagnostics = Environment.GetEnvironmentVariable("RALNOTRA_MEASURE_CLOUD_MENU") == "1";

            harmony.Patch(apply, new HarmonyMethod(typeof(CloudMainMenuResidency), "FilterMenuLayer"));
            harmony.Patch(update, postfix: new HarmonyMethod(typeof(CloudMainMenuResidency),
                "PromoteOnSceneEntry"));
            harmony.Patch(unload, new HarmonyMethod(typeof(CloudMainMenuResidency), "Forget"));
            if (diagnostics) Debug.Log("[RALNOTRA Cloud Menu] Deferred volumetric-only layers until entering gameplay.");
        }
        catch (Exception error)
        {
            // Removes any patch already installed under this id, so a partial failure never leaves
            // only some hooks active.
            harmony.UnpatchAll("ralnotra.resource-cloud-menus");
            Debug.LogWarning("[RALNOTRA Cloud Menu] Original EVE loading retained. " + error.Message);
        }
        finally { UnityEngine.Object.Destroy(this); }
    }

    /// <summary>
    /// Accepts only handlers whose shape matches what the patches assume. Apply must take a node
    /// and the shared list. Update must return bool and take that list, and unload must take it
    /// too. The menu clone must use only the 2D clone path, and apply must add to lists of that
    /// type exactly twice.
    /// </summary>
    private static bool Supported(MethodInfo apply, MethodInfo update, MethodInfo menu)
    {
        if (apply == null || update == null || unload == null || menu == null ||
            bodyObjects == null || !typeof(IList).IsAssignableFrom(bodyObjects.FieldType) ||
            update.ReturnType != typeof(bool))
            return false;
        ParameterInfo[] configure = apply.GetParameters();
        ParameterInfo[] cleanup = update.GetParameters();
        ParameterInfo[] removal = unload.GetParameters();
        if (configure.Length != 2 || configure[0].ParameterType != typeof(ConfigNode) ||
            configure[1].ParameterType != bodyObjects.FieldType || cleanup.Length != 1 ||
            removal.Length != 1 || cleanup[0].ParameterType != configure[1].ParameterType ||
            cleanup[0].ParameterType != removal[0].ParameterType)
            return false;

        var original = PatchProcessor.GetOriginalInstructions(menu);
        bool hadClone = original.Any(instruction =>
        {
            MethodInfo method = instruction.operand as MethodInfo;
            return method != null && method.Name == "CloneForMainMenu" &&
                method.DeclaringType.FullName == "Atmosphere.Clouds2D";
        });
        // Any member or declaring type containing "volume" means the menu copies volumetric data,
        // so deferring it would change the menu.
        bool hadVolume = original.Any(instruction =>
        {
            MemberInfo member = instruction.operand as MemberInfo;
            return member != null && (member.Name.IndexOf("volume",
                StringComparison.OrdinalIgnoreCase) >= 0 || member.DeclaringType != null &&
                member.DeclaringType.FullName.IndexOf("Volume",
                StringComparison.OrdinalIgnoreCase) >= 0);
        });
        int addCalls = PatchProcessor.GetOriginalInstructions(apply).Count(instruction =>
        {
            MethodInfo method = instruction.operand as MethodInfo;
            return method != null && method.DeclaringType == bodyObjects.FieldType &&
                method.Name == "Add";
        });
        // Update must itself call unload, because the replay falls back to unload when it fails.
        return hadClone && !hadVolume && addCalls == 2 &&
            PatchProcessor.GetOriginalInstructions(update).Any(instruction =>
                instruction.Calls(CloudMainMenuResidency.unload));
    }

    /// <summary>
    /// Returning false skips the original application. Only main-menu nodes with a volumetric layer
    /// and no 2D layer are deferred; everything else loads normally.
    /// </summary>
    private static bool FilterMenuLayer(object __instance, ConfigNode __0, object __1)
    {
        // Preserve the renderer used by EVE before the Space Center and all non-menu paths.
        if (HighLogic.LoadedScene != GameScenes.MAINMENU || __0 == null ||
            __0.HasNode("layer2D") || !__0.HasNode("layerRaymarchedVolumeV5"))
            return true;

        IList values = (IList)bodyObjects.GetValue(__instance);
        IList global = (IList)__1;
        // Anchor is where this body's layers would begin in the shared list, taken at its first
        // deferral and moved on by each earlier layer inserted before it.
        MenuBody body = PartialBodies.GetValue(__instance, _ =>
        {
            MenuBody created = new MenuBody { Anchor = global.Count };
            PendingBodies.Add(created);
            return created;
        });
        // Example: with A loaded, X skipped gets Index 1, then B loads at index 1 too.
        body.Layers.Add(new DeferredLayer { Node = __0, Index = values.Count });
        if (diagnostics) Debug.Log("[RALNOTRA Cloud Menu] Deferred " + __0.GetValue("name"));
        return false;
    }

    /// <summary>
    /// Runs after each update, but only the four gameplay scenes replay; the main menu and any
    /// other scene return at once.
    /// </summary>
    private static void PromoteOnSceneEntry(object __instance, object __0, ref bool __result)
    {
        switch (HighLogic.LoadedScene)
        {
            case GameScenes.TRACKSTATION:
            case GameScenes.FLIGHT:
            case GameScenes.SPACECENTER:
            case GameScenes.EDITOR:
                break;
            default:
                return;
        }
        MenuBody body;
        if (!PartialBodies.TryGetValue(__instance, out body)) return;
        // The record is removed before replay so a failure cannot cause a second attempt.
        PartialBodies.Remove(__instance);
        // Taken before removal, so later bodies sit at indices greater than or equal to order
        // afterwards, which the anchor loop relies on.
        int order = PendingBodies.IndexOf(body);
        PendingBodies.Remove(body);
        IList values = (IList)bodyObjects.GetValue(__instance);
        IList global = (IList)__0;
        int insertions = 0;
        Stopwatch timer = diagnostics ? Stopwatch.StartNew() : null;
        try
        {
            foreach (DeferredLayer layer in body.Layers)
            {
                // Each earlier replayed layer shifts later ones by one. In the example, target 1
                // finds B, so X is inserted just before B in both lists, giving A, X, B.
                int target = layer.Index + insertions;
                int position;
                if (target < values.Count) position = global.IndexOf(values[target]);
                else if (values.Count == 0) position = Math.Min(body.Anchor, global.Count);
                else { int loaded = global.IndexOf(values[values.Count - 1]); position = loaded < 0 ? -1 : loaded + 1; }
                // A target past the end means layers loaded since deferral were removed, so
                // recorded positions no longer hold.
                if (position < 0 || target > values.Count)
                    throw new InvalidOperationException("The loaded layers changed order.");

                int oldCount = values.Count;
                apply.Invoke(__instance, new object[] { layer.Node, __0 });
                // Apply must append one object to the end of both lists; the replay then moves
                // that object.
                if (values.Count != oldCount + 1 || !ReferenceEquals(values[oldCount],
                    global[global.Count - 1]))
                    throw new InvalidOperationException("The EVE layer did not append to both lists.");

                object created = values[oldCount];
                values.RemoveAt(oldCount);
                global.RemoveAt(global.Count - 1);
                values.Insert(target, created);
                global.Insert(position, created);
                // A body deferred after this one also begins after this layer.
                for (int i = 0; i < PendingBodies.Count; i++)
                    if (PendingBodies[i].Anchor > position || PendingBodies[i].Anchor == position && i >= order)
                        PendingBodies[i].Anchor++;
                // Counts layers replayed so far, which shifts the target of every later deferred
                // layer.
                insertions++;
            }
            // True is reported after both a full replay and a fallback unload.
            __result = true;
            if (diagnostics) Debug.Log("[RALNOTRA Cloud Menu] Loaded " + insertions +
                " deferred layers in " + timer.Elapsed.TotalMilliseconds + " ms while retaining the visible layers.");
        }
        catch (Exception error)
        {
            // Hands the body back to the handler's own unload with the same shared list.
            unload.Invoke(__instance, new object[] { __0 });
            __result = true;
            Debug.LogWarning("[RALNOTRA Cloud Menu] Rebuilding original cloud state. " + error.Message);
        }
    }

    /// <summary>
    /// Prefix on unload that drops this handler's record from both collections, so no stale anchor
    /// is shifted later. The original unload still runs.
    /// </summary>
    private static void Forget(object __instance)
    {
        MenuBody body;
        if (PartialBodies.TryGetValue(__instance, out body)) PendingBodies.Remove(body);
        PartialBodies.Remove(__instance);
    }
}
