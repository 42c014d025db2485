/*
 * Two startup add-ons change EVE's volumetric cloud renderer, but only when its types are loaded
 * and the matching startup option is enabled. CloudTargetLifetime first reads the renderer's
 * compiled IL to prove that each render target, material and command buffer it will free was
 * created privately for one renderer. Only after those checks pass does it patch the release and
 * destroy methods. Its Harmony prefix passes the textures it sees to the postfix through __state,
 * and static counters gather totals that are logged on quit. CloudCurveBake hands the loaded EVE
 * assembly to EveCurveKernel and CloudDensityCurveLength. Either add-on calls
 * StartupOptions.Disarm on itself when it does not end up active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using KSP.UI.Screens;

namespace Quamevik.Menu
{
    // Owns the lifetime of EVE's volumetric render targets. A prefix on ReleaseRenderTextures
    // collects the renderer's textures, and the postfix destroys those that were released.
    // When a renderer is destroyed, its command buffers are disposed and its materials destroyed.
    // Destroyed cameras are removed from EVE's camera registry after each scene load.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class CloudTargetLifetime : MonoBehaviour
    {
        /// <summary>
        /// Harmony owner id; on failure, UnpatchAll with this id removes only the patches made
        /// under it.
        /// </summary>
        const string PatchId = "StockOverEngineering.Eve.RenderTargetLifetime";
        /// <summary>
        /// Private renderer fields whose value ReleaseRenderTextures passes straight to
        /// RenderTexture.Release, as found by Bind.
        /// </summary>
        static FieldInfo[] textures;
        static FieldInfo[] materials;
        /// <summary>
        /// Fields released through ReleaseRTHistoryManager; each History reaches a
        /// three-dimensional RenderTexture array.
        /// </summary>
        static History[] histories;
        /// <summary>
        /// The renderer's command buffer history, with the same shape but CommandBuffer elements;
        /// RetireRenderer empties it.
        /// </summary>
        static History commandBuffers;
        /// <summary>
        /// Static Dictionary from Camera to renderer, with its exact type checked in Bind.
        /// </summary>
        static FieldInfo cameraRegistry;
        /// <summary>
        /// Session totals; they only grow and are written once, on quit.
        /// </summary>
        static long retiredTextures;
        static long retiredMaterials;
        static long retiredBuffers;
        static long retiredCameras;
        /// <summary>
        /// Set only after Start subscribes, so OnDestroy removes the handler only if it was added.
        /// </summary>
        bool registered;

        internal static string UnavailableReason { get; private set; }

        void Awake()
        {
            Harmony harmony = null;
            bool active = false;
            try
            {
                // A null lookup means EVE's renderer is not loaded: the reason is set without a
                // warning, and finally still disarms.
                Type owner = AccessTools.TypeByName("Atmosphere.DeferredRaymarchedVolumetricCloudsRenderer");
                if (owner == null)
                {
                    UnavailableReason = "Requires the EVE volumetric renderer.";
                    return;
                }

                // The option is checked after the presence test, so UnavailableReason names
                // missing EVE even when the option is off.
                if (!StartupOptions.Enabled("eve-target-lifetime"))
                    return;
                MethodInfo release = AccessTools.DeclaredMethod(owner, "ReleaseRenderTextures", Type.EmptyTypes);
                MethodInfo onDestroy = AccessTools.DeclaredMethod(owner, "OnDestroy", Type.EmptyTypes);
                // Bind reads the original IL, and the retirement logic assumes these bodies run
                // unchanged, so methods another patcher already altered are refused.
                if (release == null || onDestroy == null ||
                    Harmony.GetPatchInfo(release) != null || Harmony.GetPatchInfo(onDestroy) != null)
                    throw new NotSupportedException("A different EVE resource retirement path is active.");

                // Bind runs before any patch, so a failed check throws while harmony is still null
                // and nothing needs undoing.
                Bind(owner);
                harmony = new Harmony(PatchId);
                // Prefix and postfix on the same method, so Harmony passes the prefix's __state
                // set to the postfix.
                harmony.Patch(release,
                    new HarmonyMethod(typeof(CloudTargetLifetime), "CollectTextures"),
                    new HarmonyMethod(typeof(CloudTargetLifetime), "RetireTextures"));
                // A postfix, so it runs after OnDestroy has gone through Cleanup and removed the
                // buffers from the cameras.
                harmony.Patch(onDestroy, null, new HarmonyMethod(typeof(CloudTargetLifetime), "RetireRenderer"));
                DontDestroyOnLoad(this);
                Debug.Log("[QUAMEVIK EVE Target Lifetime] Retires released buffers and destroyed renderer assets.");
                active = true;
            }
            catch (Exception exception)
            {
                // Covers a throw from the second Patch, which would otherwise leave the first
                // patch installed.
                if (harmony != null) harmony.UnpatchAll(PatchId);
                UnavailableReason = exception.Message;
                Debug.LogWarning("[QUAMEVIK EVE Target Lifetime] " + exception);
            }
            finally
            {
                // Every path that does not reach active = true disarms, including the two early
                // returns.
                if (!active)
                    StartupOptions.Disarm(this);
            }
        }

        void Start()
        {
            if (GameEvents.onLevelWasLoadedGUIReady == null)
                return;
            GameEvents.onLevelWasLoadedGUIReady.Add(RemoveDeadCameras);
            registered = true;
        }

        void OnApplicationQuit()
        {
            Debug.Log("[QUAMEVIK EVE Target Lifetime] Retired textures=" + retiredTextures +
                ", materials=" + retiredMaterials + ", command buffers=" + retiredBuffers +
                ", cameras=" + retiredCameras);
        }

        void OnDestroy()
        {
            if (registered && GameEvents.onLevelWasLoadedGUIReady != null)
                GameEvents.onLevelWasLoadedGUIReady.Remove(RemoveDeadCameras);
        }

        /// <summary>
        /// Keys are typed UnityEngine.Object, so == null uses Unity's equality, which is true for
        /// cameras already destroyed but still held as keys. Dead keys are gathered first and
        /// removed afterwards, because removing while enumerating Keys would break the enumerator.
        /// </summary>
        void RemoveDeadCameras(GameScenes scene)
        {
            System.Collections.IDictionary registry =
                (System.Collections.IDictionary)cameraRegistry.GetValue(null);
            if (registry.Count == 0)
                return;
            List<UnityEngine.Object> dead = new List<UnityEngine.Object>();
            foreach (UnityEngine.Object key in registry.Keys)
                if (key == null) dead.Add(key);
            foreach (UnityEngine.Object camera in dead) registry.Remove(camera);
            retiredCameras += dead.Count;
        }

        static void Bind(Type owner)
        {
            MethodInfo method = AccessTools.DeclaredMethod(owner, "ReleaseRenderTextures", Type.EmptyTypes);
            List<CodeInstruction> release = Body(method);
            MethodInfo releaseTexture = typeof(RenderTexture).GetMethod("Release", Type.EmptyTypes);
            // For example, an ldfld of field X followed by a call to RenderTexture.Release puts X
            // into textures.
            textures = ReleasedFields(release, owner, item => item == releaseTexture);
            histories = ReleasedFields(release, owner, item =>
                item.Name == "ReleaseRTHistoryManager" && item.DeclaringType.FullName == "Utils.RenderTextureUtils")
                .Select(field => new History(owner, field.Name, typeof(RenderTexture))).ToArray();
            // Looked up by name and required to be exactly of type Material.
            materials = Fields(owner, typeof(Material), "reconstructCloudsMaterial", "unpackRaysMaterial");
            commandBuffers = new History(owner, "commandBuffer", typeof(CommandBuffer));
            cameraRegistry = AccessTools.DeclaredField(owner, "CameraToDeferredRaymarchedVolumetricCloudsRenderer");
            // The exact generic type check keeps the IDictionary cast in RemoveDeadCameras valid.
            if (cameraRegistry == null || !cameraRegistry.IsStatic ||
                cameraRegistry.FieldType != typeof(Dictionary<,>).MakeGenericType(typeof(Camera), owner))
                throw new NotSupportedException("The EVE camera registry has changed.");
            // Runs last because it reads textures, histories, materials and commandBuffers, which
            // are assigned above.
            VerifyOwnership(owner, method, release, releaseTexture);
        }

        static FieldInfo[] ReleasedFields(List<CodeInstruction> release, Type owner,
            Func<MethodInfo, bool> matches)
        {
            List<FieldInfo> fields = new List<FieldInfo>();
            // Starts at 1 because each match reads the instruction just before it.
            for (int index = 1; index < release.Count; index++)
            {
                MethodInfo method = release[index].operand as MethodInfo;
                if (method == null || !release[index].Calls(method) || !matches(method)) continue;
                FieldInfo field = release[index - 1].operand as FieldInfo;
                // The call's receiver must come from a plain ldfld of an owner-declared field
                // right before it. A local, a computed value or a second release of the same field
                // throws, so each collected field maps to exactly one release.
                if (release[index - 1].opcode != OpCodes.Ldfld || field == null ||
                    field.DeclaringType != owner || fields.Contains(field))
                    throw new NotSupportedException("EVE does not release a distinct renderer-owned field.");
                fields.Add(field);
            }
            if (fields.Count == 0)
                throw new NotSupportedException("EVE has no matching render target retirement calls.");
            return fields.ToArray();
        }

        static void VerifyOwnership(Type owner, MethodInfo releaseMethod, List<CodeInstruction> release,
            MethodInfo releaseTexture)
        {
            // Null parameter types match Initialize by name alone.
            List<CodeInstruction> initialize = Body(AccessTools.DeclaredMethod(owner, "InitRenderTextures", Type.EmptyTypes));
            List<CodeInstruction> start = Body(AccessTools.DeclaredMethod(owner, "Initialize",
                (Type[])null));
            MethodInfo cleanupMethod = AccessTools.DeclaredMethod(owner, "Cleanup", Type.EmptyTypes);
            List<CodeInstruction> cleanup = Body(cleanupMethod);
            List<CodeInstruction> destroy = Body(AccessTools.DeclaredMethod(owner, "OnDestroy", Type.EmptyTypes));
            MethodInfo removeCameraBuffer = typeof(Camera).GetMethod("RemoveCommandBuffer",
                new Type[] { typeof(CameraEvent), typeof(CommandBuffer) });
            // OnDestroy must reach Cleanup once. Cleanup must call ReleaseRenderTextures once and
            // RemoveCommandBuffer exactly twice, and nothing named Dispose or Destroy. This keeps
            // the disposals and destroys added by the postfixes from being done a second time.
            if (destroy.Count(item => item.Calls(cleanupMethod)) != 1 ||
                cleanup.Count(item => item.Calls(releaseMethod)) != 1 ||
                cleanup.Count(item => item.Calls(removeCameraBuffer)) != 2 ||
                cleanup.Any(item => item.operand is MethodInfo &&
                    (((MethodInfo)item.operand).Name == "Dispose" ||
                    ((MethodInfo)item.operand).Name == "Destroy")))
                throw new NotSupportedException("The EVE renderer cleanup no longer matches its resource ownership.");

            // Direct textures are matched against RenderTexture.Release. A null directRelease
            // makes the history fields match ReleaseRTHistoryManager on the factory's type
            // instead.
            MethodInfo textureFactory = VerifyTextureSites(initialize, release, textures,
                "CreateRenderTexture", releaseTexture);
            MethodInfo historyFactory = VerifyTextureSites(initialize, release,
                histories.Select(item => item.Field), "CreateRTHistoryManager", null);
            // Both factories are non-null here because ReleasedFields guaranteed at least one
            // field for each list.
            List<CodeInstruction> texture = Body(textureFactory);
            List<CodeInstruction> history = Body(historyFactory);
            List<CodeInstruction> retireHistory = Body(AccessTools.DeclaredMethod(historyFactory.DeclaringType,
                "ReleaseRTHistoryManager", new Type[] { historyFactory.ReturnType }));
            // Each factory call must build exactly one new object and touch no static field, and
            // the texture factory may call only Texture or RenderTexture methods. So no target is
            // cached or shared between renderers, and destroying one renderer's texture leaves the
            // others alone.
            if (texture.Count(item => item.opcode == OpCodes.Newobj &&
                    ((ConstructorInfo)item.operand).DeclaringType == typeof(RenderTexture)) != 1 ||
                texture.Any(item => item.opcode == OpCodes.Ldsfld || item.opcode == OpCodes.Stsfld ||
                    (item.operand is MethodInfo && ((MethodInfo)item.operand).DeclaringType != typeof(Texture) &&
                        ((MethodInfo)item.operand).DeclaringType != typeof(RenderTexture))) ||
                history.Count(item => item.Calls(textureFactory)) != 1 ||
                history.Count(item => item.opcode == OpCodes.Newobj &&
                    ((ConstructorInfo)item.operand).DeclaringType == historyFactory.ReturnType) != 1 ||
                retireHistory.Count(item => item.Calls(releaseTexture)) != 1 ||
                history.Concat(retireHistory).Any(item => item.opcode == OpCodes.Ldsfld || item.opcode == OpCodes.Stsfld))
                throw new NotSupportedException("The EVE render target factories no longer give each renderer private targets.");

            // Each material and the command buffer history must be stored in Initialize straight
            // from a constructor of exactly the field's type, so the renderer owns what
            // RetireRenderer destroys.
            foreach (FieldInfo field in materials.Concat(new FieldInfo[] { commandBuffers.Field }))
            {
                CodeInstruction value = AssignedValue(start, field);
                ConstructorInfo constructor = value.operand as ConstructorInfo;
                if (value.opcode != OpCodes.Newobj || constructor == null || constructor.DeclaringType != field.FieldType)
                    throw new NotSupportedException("EVE no longer creates a private " + field.Name);
            }
            // Exactly two CommandBuffer constructions, matching the two RemoveCommandBuffer calls
            // required in Cleanup.
            if (start.Count(item => item.opcode == OpCodes.Newobj &&
                ((ConstructorInfo)item.operand).DeclaringType == typeof(CommandBuffer)) != 2)
                throw new NotSupportedException("The EVE command buffer initialization changed.");
        }

        static MethodInfo VerifyTextureSites(List<CodeInstruction> allocate, List<CodeInstruction> release,
            IEnumerable<FieldInfo> fields, string factoryName, MethodInfo directRelease)
        {
            MethodInfo factory = null;
            foreach (FieldInfo field in fields)
            {
                CodeInstruction value = AssignedValue(allocate, field);
                MethodInfo create = value.operand as MethodInfo;
                // The stored value must be a direct call to the named RenderTextureUtils factory
                // returning the field's type. All fields must share one factory, and each field
                // must be private.
                if (value.opcode != OpCodes.Call || create == null || create.Name != factoryName ||
                    create.DeclaringType.FullName != "Utils.RenderTextureUtils" ||
                    create.ReturnType != field.FieldType || (factory != null && factory != create) || !field.IsPrivate)
                    throw new NotSupportedException("EVE no longer allocates " + field.Name + " to this renderer.");
                factory = create;
                // The indexed Where pairs each instruction with the one before it. Exactly one
                // ldfld of this field followed by the expected release call must exist in the
                // release body.
                if (release.Where((item, index) => index > 0 && release[index - 1].opcode == OpCodes.Ldfld &&
                        object.Equals(release[index - 1].operand, field) &&
                        (directRelease != null ? item.Calls(directRelease) :
                            item.operand is MethodInfo && ((MethodInfo)item.operand).Name == "ReleaseRTHistoryManager" &&
                            ((MethodInfo)item.operand).DeclaringType == create.DeclaringType)).Count() != 1)
                    throw new NotSupportedException("EVE no longer releases " + field.Name + " here.");
            }
            return factory;
        }

        static CodeInstruction AssignedValue(List<CodeInstruction> method, FieldInfo field)
        {
            // Single throws when the field is stored zero or several times. The range starts at 1
            // so store - 1 is valid. The returned instruction is the stored value only when one
            // instruction produces it, such as a factory call or newobj; other shapes fail the
            // callers' opcode checks.
            int store = Enumerable.Range(1, method.Count - 1).Single(index => method[index].opcode == OpCodes.Stfld &&
                object.Equals(method[index].operand, field));
            return method[store - 1];
        }

        static List<CodeInstruction> Body(MethodInfo method)
        {
            // Refusing patched methods keeps every check on the bodies Harmony reports as
            // original.
            if (method == null || Harmony.GetPatchInfo(method) != null)
                throw new NotSupportedException("The EVE resource ownership code is missing or patched.");
            return PatchProcessor.GetOriginalInstructions(method);
        }

        /// <summary>
        /// Harmony prefix. It snapshots the distinct, live textures before Release runs. The
        /// HashSet keeps a texture held in several slots from being destroyed twice. Unity's !=
        /// null skips textures that are already destroyed.
        /// </summary>
        static void CollectTextures(object __instance, out HashSet<RenderTexture> __state)
        {
            __state = new HashSet<RenderTexture>();
            foreach (FieldInfo field in textures)
            {
                RenderTexture value = (RenderTexture)field.GetValue(__instance);
                if (value != null)
                    __state.Add(value);
            }
            foreach (History history in histories)
            {
                Array values = history.Values(__instance);
                if (values == null)
                    continue;
                // Enumerating the Array visits every element of the three-dimensional array.
                foreach (RenderTexture value in values)
                    if (value != null)
                        __state.Add(value);
            }
        }

        static void RetireTextures(object __instance, HashSet<RenderTexture> __state)
        {
            if (__state == null || __state.Count == 0)
                return;
            // A field is cleared only while it still holds a collected texture that Release left
            // uncreated. Fields holding still-created textures keep them.
            foreach (FieldInfo field in textures)
            {
                RenderTexture value = (RenderTexture)field.GetValue(__instance);
                if (value != null && __state.Contains(value) && !value.IsCreated())
                    field.SetValue(__instance, null);
            }
            // Destroys and counts each collected texture that is no longer created; still-created
            // ones are left alone.
            foreach (RenderTexture value in __state)
                if (value != null && !value.IsCreated())
                {
                    UnityEngine.Object.Destroy(value);
                    retiredTextures++;
                }
        }

        static void RetireRenderer(object __instance)
        {
            Array buffers = commandBuffers.Values(__instance);
            if (buffers != null)
            {
                HashSet<CommandBuffer> retired = new HashSet<CommandBuffer>();
                foreach (CommandBuffer buffer in buffers)
                    if (buffer != null)
                        retired.Add(buffer);
                // The slots are emptied before disposing, so the renderer holds no buffer that has
                // been disposed.
                Array.Clear(buffers, 0, buffers.Length);
                foreach (CommandBuffer buffer in retired)
                {
                    // Only distinct, non-null buffers reach here, so each is disposed and counted
                    // once.
                    buffer.Dispose();
                    retiredBuffers++;
                }
            }

            foreach (FieldInfo field in materials)
            {
                Material value = (Material)field.GetValue(__instance);
                // The field is cleared even when empty; only non-null materials are destroyed and
                // counted.
                field.SetValue(__instance, null);
                if (value != null)
                {
                    UnityEngine.Object.Destroy(value);
                    retiredMaterials++;
                }
            }
        }

        /// <summary>
        /// Each name must be declared on owner with exactly fieldType, and the result keeps the
        /// order of names.
        /// </summary>
        static FieldInfo[] Fields(Type owner, Type fieldType, params string[] names)
        {
            FieldInfo[] fields = new FieldInfo[names.Length];
            for (int index = 0; index < names.Length; index++)
            {
                FieldInfo field = AccessTools.DeclaredField(owner, names[index]);
                if (field == null || field.FieldType != fieldType)
                    throw new NotSupportedException("The EVE resource field " + names[index] + " changed.");
                fields[index] = field;
            }
            return fields;
        }

        /// <summary>
        /// Wraps a renderer field whose object holds a field named array, of rank-3 array type over
        /// the element, such as RenderTexture[,,]. The constructor throws if the field or its array
        /// does not match.
        /// </summary>
        sealed class History
        {
            public readonly FieldInfo Field;
            readonly FieldInfo contents;

            public History(Type owner, string name, Type element)
            {
                Field = AccessTools.DeclaredField(owner, name);
                contents = Field == null ? null : AccessTools.DeclaredField(Field.FieldType, "array");
                if (contents == null || contents.FieldType != element.MakeArrayType(3))
                    throw new NotSupportedException("The EVE resource history " + name + " changed.");
            }

            public Array Values(object owner)
            {
                object history = Field.GetValue(owner);
                // Returns null when the renderer has no history object yet; callers skip it.
                return history == null ? null : (Array)contents.GetValue(history);
            }
        }
    }

    // Enables EVE curve interpolation hoisting when EVE volumetric clouds are loaded.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class CloudCurveBake : MonoBehaviour
    {
        bool active;

        internal static string UnavailableReason { get; private set; }

        void Awake()
        {
            try
            {
                // Matches by assembly name and also requires the volumetric type inside it.
                Assembly eve = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(item => item.GetName().Name == "Atmosphere" &&
                        item.GetType("Atmosphere.CloudsRaymarchedVolume", false) != null);
                if (eve == null)
                {
                    UnavailableReason = "Requires EVE volumetric clouds.";
                    return;
                }

                if (!StartupOptions.Enabled("eve-curve-bake"))
                    return;
                // Every message from Apply goes to Report, which keeps only the counter kind.
                EveCurveBakeFix.EveCurveKernel.Apply(eve, 3,
                    (kind, message) => Report(kind, message), true);
                CloudDensityCurveLength.TryInstall(eve);
                // Set only after both installs return; an exception from either leaves it false,
                // so finally disarms.
                active = true;
                UnityEngine.Object.DontDestroyOnLoad(this);
                Debug.Log("[QUAMEVIK EVE Curve Bake] Enabled exact interpolation hoisting.");
            }
            catch (Exception exception)
            {
                UnavailableReason = exception.Message;
                Debug.LogWarning("[QUAMEVIK EVE Curve Bake] " + exception.Message);
            }
            finally
            {
                if (!active)
                    StartupOptions.Disarm(this);
            }
        }

        static void Report(string kind, string message)
        {
            // Only counter messages are logged; every other kind is dropped.
            if (kind == "EVE_CURVE_COUNTERS")
                Debug.Log("[QUAMEVIK EVE Curve Bake] " + message);
        }

        void OnApplicationQuit()
        {
            // Counters are reported only when Apply ran and the add-on stayed active.
            if (active)
                EveCurveBakeFix.EveCurveKernel.Report();
        }
    }
}
