/*
 * A flight-scene add-on that runs only when the "eve-target-lifetime" startup option is enabled.
 * It locates the nested ParticleFieldRenderer type in the loaded "Atmosphere" assembly, checks
 * seven methods against stored fingerprints, and binds private fields by name and exact type; only
 * after all of that does it patch three methods with Harmony. The rewritten OnDestroy and
 * OnPostRender dispose their command buffers instead of only clearing the list. The Remove postfix
 * detaches the removed field from each live renderer, or defers the detach in DeferredFields until
 * FinishDraws runs after that renderer's post-render has left no buffers. When a scene unloads,
 * camera index entries whose camera is gone are dropped. The static reflection handles are all
 * bound before any patch is applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Quamevik.Menu;

namespace KerbalOverEngineering {
    [KSPAddon(KSPAddon.Startup.Flight, true)]
    internal sealed class EveParticleCameraLifetime : MonoBehaviour {
        /// <summary>
        /// Each constant is the expected MethodContract.Fingerprint of one inspected method, and
        /// any mismatch stops installation.
        /// </summary>
        private const string IndexContract =
            "85D69CD8F75F3A85E66601623E080F9599ABF7B4E484E3DB1BCE3D9A01CDECED";
        private const string StartContract =
            "01345FC0933B171A88D1EFD3F02AC9C77101429ED2DD50323EB3FC016C7FF984";
        private const string DestroyContract =
            "865F19F5F9A1F52F9543C6AC4DEFAD85E0D62298CE8F24CFEBDE3C5EF30A59CE";
        private const string PostRenderContract =
            "7C04E4CB3D7E90781896C97F4EEF39A9153DB61A790D212AE1D7C5B00ACBB652";
        private const string RemoveContract =
            "0027E5CA6B8E9FFEA59121B039255DA79E71943B3889F2C1E186555EB4A56B71";
        private const string AddRendererContract =
            "5CEFA4D2302DF0DE99275788222D6F396FD22573B54A960AE069A72538D40637";
        private const string PreRenderContract =
            "FC0AD75CE8AD9CDB385E8300EB45F84388A9CA53644F76DF177F000EB5F9C4B3";

        /// <summary>
        /// The table holds its renderer keys weakly, so an entry does not keep a renderer alive.
        /// Each value holds the fields still waiting to be detached from that renderer once it has
        /// no buffers left.
        /// </summary>
        private static readonly ConditionalWeakTable<object, HashSet<object>> DeferredFields =
            new ConditionalWeakTable<object, HashSet<object>>();
        private static FieldInfo cameraIndex;
        private static FieldInfo targetCamera;
        private static FieldInfo lightingMaterial;
        private static FieldInfo buffers;
        private static FieldInfo fields;
        private static FieldInfo rendering;
        private static FieldInfo holder;
        private static MethodInfo removeField;
        private static PropertyInfo fieldCount;
        /// <summary>
        /// This flag is set only after installation succeeds, so OnDestroy unsubscribes only a
        /// handler that was actually added.
        /// </summary>
        private bool installed;

        private void Awake() {
            if (StartupOptions.Enabled("eve-target-lifetime")) {
                // Searches every loaded assembly. GetType with false returns null instead of
                // throwing, and '+' names the nested type.
                Type renderer = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => assembly.GetName().Name == "Atmosphere")
                    .Select(assembly => assembly.GetType(
                        "Atmosphere.ParticleField+ParticleFieldRenderer", false))
                    .FirstOrDefault(type => type != null);
                // DontDestroyOnLoad keeps this component and its sceneUnloaded handler alive
                // across scene changes. Any failure leads to the component destroying itself.
                if (renderer != null && Install(renderer)) {
                    SceneManager.sceneUnloaded += OnSceneUnloaded;
                    installed = true;
                    DontDestroyOnLoad(gameObject);
                }
            }
            if (!installed) {
                Destroy(this);
            }
        }

        private void OnDestroy() {
            if (installed) {
                SceneManager.sceneUnloaded -= OnSceneUnloaded;
            }
        }

        private static bool Install(Type renderer) {
            MethodInfo destroy = AccessTools.DeclaredMethod(renderer, "OnDestroy", Type.EmptyTypes);
            MethodInfo postRender = AccessTools.DeclaredMethod(renderer, "OnPostRender",
                Type.EmptyTypes);
            MethodInfo remove = AccessTools.DeclaredMethod(
                renderer.DeclaringType, "Remove", Type.EmptyTypes);
            // Matches returns false for a null method, so a method that cannot be found aborts
            // installation the same way a changed one does. Fields are bound only after every
            // fingerprint has passed.
            if (!MethodContract.Matches(
                    AccessTools.DeclaredMethod(renderer, "EnableForThisFrame"),
                    IndexContract) ||
                !MethodContract.Matches(AccessTools.DeclaredMethod(renderer, "Start",
                    Type.EmptyTypes), StartContract) ||
                !MethodContract.Matches(destroy, DestroyContract) ||
                !MethodContract.Matches(postRender, PostRenderContract) ||
                !MethodContract.Matches(AccessTools.DeclaredMethod(renderer, "AddRenderer"),
                    AddRendererContract) ||
                !MethodContract.Matches(AccessTools.DeclaredMethod(renderer, "OnPreRender"),
                    PreRenderContract) ||
                !MethodContract.Matches(remove, RemoveContract) ||
                !BindFields(renderer)) {
                return false;
            }
            // Installation is refused if any of the three targets already carries prefixes,
            // postfixes or transpilers, because those could make the fingerprinted code no longer
            // the code that runs.
            foreach (MethodInfo method in new[] { destroy, postRender, remove }) {
                Patches existing = Harmony.GetPatchInfo(method);
                if (existing != null && (existing.Prefixes.Count != 0 ||
                    existing.Postfixes.Count != 0 || existing.Transpilers.Count != 0)) {
                    return false;
                }
            }
            Harmony harmony = new Harmony("ralnotra.eve.particle-camera-lifetime");
            try {
                // OnDestroy and OnPostRender both use the same transpiler to replace their buffer
                // clearing.
                HarmonyMethod rewrite = new HarmonyMethod(
                    typeof(EveParticleCameraLifetime), "RewriteDrawCleanup");
                harmony.Patch(destroy, null,
                    new HarmonyMethod(typeof(EveParticleCameraLifetime), "RetireRenderer"),
                    rewrite);
                harmony.Patch(remove, null,
                    new HarmonyMethod(typeof(EveParticleCameraLifetime), "RetireField"));
                harmony.Patch(postRender, null,
                    new HarmonyMethod(typeof(EveParticleCameraLifetime), "FinishDraws"),
                    rewrite);
                return true;
            } catch (Exception exception) {
                // Removing every patch under this Harmony id undoes partial work. For example, if
                // patching destroy succeeded and patching remove threw, no patch is left behind.
                harmony.UnpatchAll(harmony.Id);
                Debug.LogWarning("[RALNOTRA EVE Particles] Camera lifetime unavailable: " +
                    exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Assigns the static handles first, then checks each one for presence, static or instance
        /// kind, and exact type. The particleFields field must be exactly HashSet&lt;outer type&gt;
        /// so that its Remove and Count can be reached through reflection. The camera index must be
        /// a static Dictionary&lt;Camera, renderer&gt;.
        /// </summary>
        private static bool BindFields(Type renderer) {
            cameraIndex = AccessTools.DeclaredField(
                renderer, "CameraToParticleFieldRendererRenderer");
            targetCamera = AccessTools.DeclaredField(renderer, "targetCamera");
            lightingMaterial = AccessTools.DeclaredField(renderer,
                "particleFieldLightingMaterial");
            buffers = AccessTools.DeclaredField(renderer, "commandBuffersAdded");
            fields = AccessTools.DeclaredField(renderer, "particleFields");
            rendering = AccessTools.DeclaredField(renderer, "renderingEnabled");
            holder = AccessTools.DeclaredField(renderer.DeclaringType, "fieldHolderGO");
            if (fields == null || fields.FieldType != typeof(HashSet<>)
                .MakeGenericType(renderer.DeclaringType)) {
                return false;
            }
            removeField = fields.FieldType.GetMethod("Remove", new[] { renderer.DeclaringType });
            fieldCount = fields.FieldType.GetProperty("Count");
            return removeField != null && fieldCount != null && cameraIndex != null &&
                cameraIndex.IsStatic && cameraIndex.FieldType == typeof(Dictionary<,>)
                .MakeGenericType(typeof(Camera), renderer) &&
                targetCamera != null && !targetCamera.IsStatic &&
                targetCamera.FieldType == typeof(Camera) &&
                lightingMaterial != null && !lightingMaterial.IsStatic &&
                lightingMaterial.FieldType == typeof(Material) && buffers != null &&
                !buffers.IsStatic && buffers.FieldType == typeof(List<CommandBuffer>) &&
                rendering != null && !rendering.IsStatic &&
                rendering.FieldType == typeof(bool) && holder != null && !holder.IsStatic &&
                holder.FieldType == typeof(GameObject);
        }

        /// <summary>
        /// This is the OnDestroy postfix. Any buffers still in the list are disposed; if the
        /// rewritten body already emptied it, this does nothing. The index entry is removed only
        /// while it still points at this instance, so a newer renderer registered for the same
        /// camera stays in place. The lighting material is then destroyed and its field cleared.
        /// </summary>
        private static void RetireRenderer(object __instance) {
            DeferredFields.Remove(__instance);
            DisposeDraws((List<CommandBuffer>)buffers.GetValue(__instance));

            IDictionary index = (IDictionary)cameraIndex.GetValue(null);
            Camera key = (Camera)targetCamera.GetValue(__instance);
            RemoveOwnedEntry(index, key, __instance);

            Material lighting = (Material)lightingMaterial.GetValue(__instance);
            if (lighting != null) {
                UnityEngine.Object.Destroy(lighting);
            }
            lightingMaterial.SetValue(__instance, null);
        }

        /// <summary>
        /// Requires exactly one call to List&lt;CommandBuffer&gt;.Clear, directly preceded by a
        /// load of the commandBuffersAdded field and with at least one earlier RemoveCommandBuffer
        /// call. Throwing here makes the Harmony patch fail, which Install catches before
        /// unpatching.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteDrawCleanup(
            IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo clear = AccessTools.DeclaredMethod(
                typeof(List<CommandBuffer>), "Clear", Type.EmptyTypes);
            MethodInfo detach = AccessTools.DeclaredMethod(typeof(Camera),
                "RemoveCommandBuffer", new[] { typeof(CameraEvent), typeof(CommandBuffer) });
            int clearIndex = code.FindIndex(item => item.Calls(clear));
            if (clearIndex < 1 || code.Count(item => item.Calls(clear)) != 1 ||
                code[clearIndex - 1].opcode != OpCodes.Ldfld ||
                !Equals(code[clearIndex - 1].operand, buffers) ||
                !code.Take(clearIndex).Any(item => item.Calls(detach))) {
                throw new InvalidOperationException(
                    "EVE changed how particle draw buffers are detached.");
            }
            // Both the original Clear call and the static DisposeDraws call take the list from the
            // stack and leave nothing on it, so the stack stays balanced. Call is used because the
            // replacement is static.
            code[clearIndex].opcode = OpCodes.Call;
            code[clearIndex].operand = AccessTools.DeclaredMethod(
                typeof(EveParticleCameraLifetime), "DisposeDraws");
            return code;
        }

        /// <summary>
        /// Disposes each buffer and then empties the list; an empty list is left unchanged.
        /// </summary>
        private static void DisposeDraws(List<CommandBuffer> commands) {
            foreach (CommandBuffer command in commands) {
                command.Dispose();
            }
            commands.Clear();
        }

        /// <summary>
        /// This is the Remove postfix, and __instance is the particle field being removed. Unity's
        /// overloaded == makes the cast-and-compare skip renderers that have been destroyed.
        /// Renderers that still hold command buffers get the field deferred instead of detached.
        /// </summary>
        private static void RetireField(object __instance) {
            IDictionary index = (IDictionary)cameraIndex.GetValue(null);
            if (index == null) {
                return;
            }
            foreach (object renderer in index.Values) {
                if ((UnityEngine.Object)renderer == null) {
                    continue;
                }
                if (HasDraws(renderer)) {
                    DeferredFields.GetOrCreateValue(renderer).Add(__instance);
                } else {
                    DetachField(renderer, __instance);
                }
            }
        }

        /// <summary>
        /// This is the OnPostRender postfix, and it runs after the rewritten body has disposed the
        /// buffers. Once no buffers remain, the whole pending set is dropped. Only fields whose
        /// holder GameObject has been destroyed are detached; the others are released without being
        /// detached.
        /// </summary>
        private static void FinishDraws(object __instance) {
            HashSet<object> pending;
            if (!DeferredFields.TryGetValue(__instance, out pending) || HasDraws(__instance)) {
                return;
            }
            DeferredFields.Remove(__instance);
            foreach (object field in pending) {
                if (((GameObject)holder.GetValue(field)) == null) {
                    DetachField(__instance, field);
                }
            }
        }

        /// <summary>
        /// A non-empty commandBuffersAdded list is treated as draws still attached to the camera.
        /// </summary>
        private static bool HasDraws(object renderer) {
            return ((List<CommandBuffer>)buffers.GetValue(renderer)).Count != 0;
        }

        /// <summary>
        /// renderingEnabled is turned off only when this call actually removed the field and left
        /// the set empty. A repeated removal returns false and leaves the flag alone.
        /// </summary>
        private static void DetachField(object renderer, object field) {
            object renderableFields = fields.GetValue(renderer);
            if ((bool)removeField.Invoke(renderableFields, new[] { field }) &&
                (int)fieldCount.GetValue(renderableFields, null) == 0) {
                rendering.SetValue(renderer, false);
            }
        }

        /// <summary>
        /// The non-generic IDictionary indexer returns null for a missing key, so an absent entry
        /// never equals the owner and is left alone.
        /// </summary>
        private static void RemoveOwnedEntry(IDictionary index, object key, object owner) {
            if (index != null && !ReferenceEquals(key, null) &&
                ReferenceEquals(index[key], owner)) {
                index.Remove(key);
            }
        }

        /// <summary>
        /// Keeps only keys that are live Cameras. Every other entry is removed, and its renderer's
        /// deferred fields are forgotten along with it.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene) {
            IDictionary index = (IDictionary)cameraIndex.GetValue(null);
            if (index == null) {
                return;
            }
            RemoveDeadKeys(index, key => {
                if (key is Camera && ((Camera)key) != null) {
                    return false;
                }
                object entry = index[key];
                if (entry != null) {
                    DeferredFields.Remove(entry);
                }
                return true;
            });
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating its keys throws. The list is created only once a dead key has been
        /// found.
        /// </summary>
        private static void RemoveDeadKeys(IDictionary index, Predicate<object> dead) {
            List<object> gone = null;
            foreach (object key in index.Keys) {
                if (dead(key)) {
                    if (gone == null) {
                        gone = new List<object>();
                    }
                    gone.Add(key);
                }
            }
            if (gone != null) {
                foreach (object key in gone) {
                    index.Remove(key);
                }
            }
        }
    }
}
