/*
 * Installs optional Harmony patches into FreeIVA and CameraTools once at game start, each only
 * when its startup option is on and the target method passes a MethodContract fingerprint check.
 * OptionalInteriorPatches.Awake picks the patches, Install gives each one its own Harmony instance
 * and removes its patches again if installing throws, and Target rejects methods that are missing
 * or already patched. FreeIvaVisits replaces SetIsCurrentModule with a render-queue swap,
 * FreeIvaHatchRefresh allows one hatch coroutine start per object per frame, and
 * CameraToolsToolbar keeps one launcher button across controller instances, rebinding its
 * callbacks and detaching them on destroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Quamevik.Menu
{
    // Each patch checks its own reviewed code shape. Unsupported live mods retain
    // stock behavior.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class OptionalInteriorPatches : MonoBehaviour
    {
        /// <summary>
        /// Harmony id prefix; Install appends the feature name with spaces turned into dots, so
        /// "FreeIVA hatch refresh" becomes StockOverEngineering.Optional.FreeIVA.hatch.refresh and
        /// each feature can be unpatched on its own.
        /// </summary>
        private const string Prefix = "StockOverEngineering.Optional.";
        /// <summary>
        /// Each check runs once, on first read, and the result is cached; it is false when the type
        /// is missing or the method does not match its fingerprint.
        /// </summary>
        private static readonly System.Lazy<bool> rendererSupported =
            new System.Lazy<bool>(() => CheckFreeIva("FreeIva.InternalModuleFreeIva",
                "SetIsCurrentModule",
                new[] { typeof(bool) },
                "AD90300A3F03D3018FE1EB47C54D0DFA31FE794DA7C86FBED8F21E903C5B5F29"));
        private static readonly System.Lazy<bool> hatchSupported =
            new System.Lazy<bool>(() => CheckFreeIva("FreeIva.FreeIvaHatch",
                "RefreshConnection", System.Type.EmptyTypes,
                "0F284191F1A74B4EA87DF046E0259F5C88D94E3DCB8FC3E7EB142604D19386A0"));
        /// <summary>
        /// Only the renderer key is tested by name; every other key, including an unknown one,
        /// returns the hatch check.
        /// </summary>
        internal static bool FreeIvaSupported(string key) =>
            key == "freeiva-renderer-visits" ? rendererSupported.Value :
                hatchSupported.Value;

        private static bool CheckFreeIva(string owner, string method,
            System.Type[] parameters, string fingerprint)
        {
            // TypeByName gives null when FreeIVA is not loaded, which short-circuits before any
            // method lookup.
            var type = AccessTools.TypeByName(owner);
            return type != null && MethodContract.Matches(
                AccessTools.DeclaredMethod(type, method, parameters), fingerprint);
        }

        /// <summary>
        /// Runs once at startup. The three options are independent, so an unsupported or failing
        /// patch leaves the others unaffected. The component then destroys itself, since installed
        /// patches stay in place without it.
        /// </summary>
        public void Awake()
        {
            if (StartupOptions.Enabled("freeiva-renderer-visits") &&
                FreeIvaSupported("freeiva-renderer-visits"))
                Install("FreeIVA renderer visits", FreeIvaVisits.Install);
            if (StartupOptions.Enabled("freeiva-hatch-refresh") &&
                FreeIvaSupported("freeiva-hatch-refresh"))
                Install("FreeIVA hatch refresh", FreeIvaHatchRefresh.Install);
            if (StartupOptions.Enabled("cameratools-toolbar-lifetime") &&
                CameraToolsToolbar.Supported)
                Install("CameraTools toolbar", CameraToolsToolbar.Install);
            Destroy(this);
        }

        private static void Install(string name, System.Action<Harmony> install)
        {
            var harmony = new Harmony(Prefix + name.Replace(" ", "."));
            // Any exception from the install callback lands here, including the
            // NotSupportedException thrown by Target or by a transpiler while Harmony applies it.
            try { install(harmony); Debug.Log("[QUAMEVIK Optional] Installed " + name); }
            catch (System.Exception exception)
            {
                // Removes only the patches made under this feature's id, so a half-applied install
                // (for example, a prefix applied and then a failing transpiler) is rolled back to
                // stock.
                harmony.UnpatchAll(harmony.Id);
                Debug.LogWarning("[QUAMEVIK Optional] Stock path retained for " + name +
                    ": " + exception.Message);
            }
        }
        /// <summary>
        /// Requires a method declared on the type itself. A method that already carries any Harmony
        /// patch, from any mod, is rejected, so these patches never stack on others.
        /// </summary>
        internal static MethodInfo Target(System.Type type, string name,
            params System.Type[] parameters)
        {
            var method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null || Harmony.GetPatchInfo(method) != null)
                throw new System.NotSupportedException("Missing or already patched method: " + name);
            return method;
        }
    }

    internal static class FreeIvaVisits
    {
        /// <summary>
        /// A spare list kept per thread and reused between calls. It is set to null while borrowed,
        /// so a nested call allocates its own list instead of sharing this one.
        /// </summary>
        [System.ThreadStaticAttribute]
        private static List<Renderer> available;
        internal static void Install(Harmony harmony)
        {
            var type = AccessTools.TypeByName("FreeIva.InternalModuleFreeIva");
            var method = OptionalInteriorPatches.Target(type, "SetIsCurrentModule",
                typeof(bool));
            harmony.Patch(method, prefix: new HarmonyMethod(
                typeof(FreeIvaVisits), nameof(Visit)));
        }

        /// <summary>
        /// A prefix that always returns false, so the original SetIsCurrentModule body never runs
        /// and this method stands in for it. It also makes no changes when the internal model or
        /// its "model" child is missing.
        /// </summary>
        private static bool Visit(InternalModule __instance, bool __0)
        {
            var model = __instance.internalModel;
            if (model == null) return false;
            var root = model.transform.Find("model");
            if (root == null) return false;
            var renderers = available ?? new List<Renderer>();
            available = null;
            try
            {
                // Only active renderers are gathered (includeInactive is false), and this overload
                // fills the borrowed list instead of allocating a new array.
                root.GetComponentsInChildren(false, renderers);
                // Entering (__0 true) moves materials from queue 2000 to 999, and leaving moves
                // them from 999 back to 2000. Materials on any other queue are left alone.
                int from = __0 ? 2000 : 999;
                int to = __0 ? 999 : 2000;
                foreach (var renderer in renderers)
                {
                    var material = renderer.material;
                    if (material.renderQueue == from) material.renderQueue = to;
                }
            }
            finally
            {
                renderers.Clear();
                // The list goes back to the pool only if it stayed small (capacity up to 512) and
                // no nested call has already returned one; otherwise it is left to the garbage
                // collector.
                if (renderers.Capacity <= 512 && available == null)
                    available = renderers;
            }
            return false;
        }
    }

    /// <summary>
    /// A marker per GameObject holding the frame of the last hatch coroutine started through Start
    /// and the component it was created for. Disabling it resets Frame, so the first start after
    /// reactivation is never suppressed.
    /// </summary>
    public sealed class FreeIvaHatchEpoch : MonoBehaviour
    {
        internal int Frame = -1;
        internal MonoBehaviour Owner;
        private void OnDisable() => Frame = -1;
    }

    internal static class FreeIvaHatchRefresh
    {
        internal static void Install(Harmony harmony)
        {
            var target = OptionalInteriorPatches.Target(AccessTools.TypeByName("FreeIva.FreeIvaHatch"),
                "RefreshConnection");
            harmony.Patch(target,
                transpiler: new HarmonyMethod(typeof(FreeIvaHatchRefresh), nameof(Rewrite)));
        }

        /// <summary>
        /// Called in place of owner.StartCoroutine(routine) with the same stack arguments. It
        /// allows at most one start per owner per frame: a second call in the same frame returns
        /// null and does not start the routine.
        /// </summary>
        private static Coroutine Start(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            // Inactive owners skip the gate and go straight to StartCoroutine, so no marker is
            // added to them.
            if (!owner.gameObject.activeInHierarchy)
                return owner.StartCoroutine(routine);
            var gate = owner.GetComponent<FreeIvaHatchEpoch>();
            if (gate == null)
            {
                gate = owner.gameObject.AddComponent<FreeIvaHatchEpoch>();
                gate.Owner = owner;
            }
            // A marker created for a different component on the same GameObject is not shared;
            // such an owner starts coroutines without throttling.
            if (!object.ReferenceEquals(gate.Owner, owner))
                return owner.StartCoroutine(routine);
            int frame = Time.frameCount;
            if (gate.Frame == frame) return null;
            var started = owner.StartCoroutine(routine);
            // Frame is recorded only when a coroutine actually started, so a failed start does not
            // block a retry in the same frame.
            if (started != null) gate.Frame = frame;
            return started;
        }

        /// <summary>
        /// Swaps the StartCoroutine(IEnumerator) call for a static call to Start; the instance and
        /// routine already on the stack become its two arguments. Copying the instruction keeps its
        /// labels and exception blocks.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions)
        {
            var source = AccessTools.Method(typeof(MonoBehaviour),
                nameof(MonoBehaviour.StartCoroutine),
                new[] { typeof(System.Collections.IEnumerator) });
            var helper = AccessTools.Method(typeof(FreeIvaHatchRefresh), nameof(Start));
            int calls = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(source))
                {
                    ++calls;
                    yield return new CodeInstruction(instruction) {
                        opcode = OpCodes.Call, operand = helper };
                }
                else yield return instruction;
            }
            // Checked after the whole body has been yielded. Any count other than one throws,
            // which Install catches before restoring stock behaviour.
            if (calls != 1)
                throw new System.NotSupportedException(
                    "FreeIVA hatch coroutine call changed");
        }
    }

    internal static class CameraToolsToolbar
    {
        private static readonly System.Lazy<bool> reviewed =
            new System.Lazy<bool>(ReviewCallbacks);
        private static System.Type ownerType;
        private static FieldInfo added, singleton;
        private static FieldInfo[] callbacks;
        private static MethodInfo toggle, dummy;
        /// <summary>
        /// The launcher instance and the button captured by Track. BeforeAdd forgets both once
        /// ApplicationLauncher.Instance is a different object.
        /// </summary>
        private static KSP.UI.Screens.ApplicationLauncher launcher;
        private static KSP.UI.Screens.ApplicationLauncherButton button;

        internal static bool Supported => reviewed.Value;
        /// <summary>
        /// Both AddToolbarButton and OnDestroy must match their fingerprints; the check runs once
        /// through the Lazy field.
        /// </summary>
        private static bool ReviewCallbacks()
        {
            var owner = AccessTools.TypeByName("CameraTools.CamTools");
            return owner != null && MethodContract.Matches(AccessTools.DeclaredMethod(
                owner, "AddToolbarButton",
                System.Type.EmptyTypes),
                "D1CBD1E59EB2BAE8E7B2EBADB1CAE5FA2ECBEBC9B4A1A401CB58D9452DC34598") &&
                MethodContract.Matches(AccessTools.DeclaredMethod(
                    owner, "OnDestroy", System.Type.EmptyTypes),
                    "607719987FABEDA525DD3CB28B059F304DC3327A6A5BF0E8E394E585E291D9B0");
        }
        internal static void Install(Harmony harmony)
        {
            ownerType = AccessTools.TypeByName("CameraTools.CamTools");
            var add = OptionalInteriorPatches.Target(ownerType, "AddToolbarButton");
            var destroy = OptionalInteriorPatches.Target(ownerType, "OnDestroy");
            added = AccessTools.Field(ownerType, "hasAddedButton");
            singleton = AccessTools.Field(ownerType, "fetch");
            toggle = AccessTools.DeclaredMethod(ownerType, "ToggleGui");
            dummy = AccessTools.DeclaredMethod(ownerType, "Dummy");
            // Every reflected member is checked before patching, so a layout change makes the
            // install fail rather than a later callback.
            if (added == null || !added.IsStatic || added.FieldType != typeof(bool) ||
                singleton == null || !singleton.IsStatic || toggle == null ||
                dummy == null)
                throw new System.NotSupportedException(
                    "CameraTools controller layout changed");
            // The order matters: Bind binds the first two (onTrue, onFalse) to ToggleGui and the
            // other four to Dummy.
            var names = new[] { "onTrue", "onFalse", "onHover", "onHoverOut",
                "onEnable", "onDisable" };
            callbacks = System.Array.ConvertAll(names, name =>
                AccessTools.Field(typeof(KSP.UI.Screens.ApplicationLauncherButton), name));
            if (System.Array.Exists(callbacks, field => field == null ||
                field.FieldType != typeof(Callback)))
                throw new System.NotSupportedException(
                    "CameraTools button callbacks changed");
            var type = typeof(CameraToolsToolbar);
            harmony.Patch(add,
                prefix: new HarmonyMethod(type, nameof(BeforeAdd)),
                transpiler: new HarmonyMethod(type, nameof(Capture)));
            harmony.Patch(destroy, finalizer: new HarmonyMethod(
                type, nameof(Detach)));
        }

        /// <summary>
        /// Prefix on AddToolbarButton. If a tracked button exists on the same launcher instance, it
        /// rebinds that button to this controller and sets the static hasAddedButton flag to true;
        /// otherwise it forgets the button and sets the flag to false.
        /// </summary>
        private static void BeforeAdd(object __instance)
        {
            var current = KSP.UI.Screens.ApplicationLauncher.Instance;
            if (button == null || launcher == null ||
                current != launcher)
            {
                launcher = null; button = null;
                added.SetValue(null, false);
                return;
            }
            Bind(__instance);
            added.SetValue(null, true);
        }
        /// <summary>
        /// Receives the button that AddModApplication returned, in place of the pop that discarded
        /// it, and records the launcher it was added to.
        /// </summary>
        private static void Track(KSP.UI.Screens.ApplicationLauncherButton created)
        {
            launcher = KSP.UI.Screens.ApplicationLauncher.Instance;
            button = created;
        }
        /// <summary>
        /// For each callback field, this drops delegates whose target is any CamTools instance and
        /// puts the new controller's delegate where the first of them stood. Delegates from other
        /// mods keep their order. For example, [other, oldCam, oldCam2] becomes [other, new]; if
        /// there is no CamTools entry, the new delegate is appended.
        /// </summary>
        private static void Bind(object owner)
        {
            for (int i = 0; i < callbacks.Length; i++)
            {
                var field = callbacks[i];
                var expected = System.Delegate.CreateDelegate(typeof(Callback),
                    owner, i < 2 ? toggle : dummy);
                var current = field.GetValue(button) as System.Delegate;
                System.Delegate merged = null;
                bool replaced = false;
                if (current != null)
                {
                    foreach (var item in current.GetInvocationList())
                    {
                        if (!ownerType.IsInstanceOfType(item.Target))
                            merged = System.Delegate.Combine(merged, item);
                        else if (!replaced)
                        {
                            merged = System.Delegate.Combine(merged, expected);
                            replaced = true;
                        }
                    }
                }
                field.SetValue(button, replaced ? merged :
                    System.Delegate.Combine(merged, expected));
            }
        }
        /// <summary>
        /// Finalizer on OnDestroy, so it runs even when OnDestroy throws, and returning __exception
        /// passes that exception on unchanged. It removes only the delegates bound to the destroyed
        /// instance, leaving the button for the next controller, and clears fetch if it still
        /// points here.
        /// </summary>
        private static System.Exception Detach(object __instance,
            System.Exception __exception)
        {
            if (button != null)
            {
                foreach (var field in callbacks)
                {
                    var current = field.GetValue(button) as System.Delegate;
                    if (current == null) continue;
                    var merged = current;
                    foreach (var item in current.GetInvocationList())
                    {
                        if (object.ReferenceEquals(item.Target, __instance))
                            merged = System.Delegate.Remove(merged, item);
                    }
                    field.SetValue(button, merged);
                }
            }
            else { launcher = null; button = null; }
            if (object.ReferenceEquals(singleton.GetValue(null), __instance))
                singleton.SetValue(null, null);
            return __exception;
        }
        /// <summary>
        /// Buffers the body so the code can step one instruction past the matching
        /// AddModApplication call.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Capture(
            IEnumerable<CodeInstruction> instructions)
        {
            var ordered = new List<CodeInstruction>(instructions);
            int creations = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                yield return ordered[i];
                var call = ordered[i].operand as MethodInfo;
                if (call == null || call.DeclaringType !=
                    typeof(KSP.UI.Screens.ApplicationLauncher) ||
                    call.Name != nameof(KSP.UI.Screens.ApplicationLauncher.AddModApplication) ||
                    call.ReturnType != typeof(KSP.UI.Screens.ApplicationLauncherButton))
                    continue;
                ++creations;
                // The call must be followed by a pop. Replacing that pop with a call to Track
                // consumes the same returned button, so the stack stays balanced.
                if (++i == ordered.Count || ordered[i].opcode != OpCodes.Pop)
                    throw new System.NotSupportedException(
                        "CameraTools no longer discards the toolbar button");
                var helper = AccessTools.Method(typeof(CameraToolsToolbar),
                    nameof(Track));
                yield return new CodeInstruction(ordered[i]) {
                    opcode = OpCodes.Call, operand = helper };
            }
            // Exactly one button creation is accepted; zero or several make it throw, and Install
            // rolls the patch back.
            if (creations != 1)
                throw new System.NotSupportedException(
                    "Expected one CameraTools button creation");
        }
    }
}
