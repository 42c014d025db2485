/*
 * Runs once and, unless the parts startup option is off, tries to install three Harmony patches,
 * each gated by its own settings key. Install checks the stock assembly's module id and that the
 * target method exists and is unpatched; on any failure it removes that key's patches and logs
 * why. The stage patch pairs a transpiler that routes ActivateStage's new List<Part> to RentStage
 * with a prefix recording the pool depth and a finalizer returning rented lists to a per-thread
 * free stack. The ladder patch compacts the trigger list in place, and the gauge patch turns
 * dictionary lookups into one TryGetValue.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Quamevik.Menu;

namespace RalnotraEventPathFix
{
    /// <summary>Single bootstrap that applies only the behaviours enabled in the RALNOTRA settings.</summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, true)]
    public sealed class Bootstrap : MonoBehaviour
    {
        public void Awake()
        {
            // When the parts option is off, the component disarms itself and returns before any
            // patching.
            if (!StartupOptions.Enabled("parts")) { StartupOptions.Disarm(this); return; }
            Install("Stock.StageListReuse", typeof(KSP.UI.Screens.StageManager), "ActivateStage", "StageLists", "EnterStage", "LeaveStage");
            Install("Stock.EvaTriggerListReuse", typeof(KerbalEVA), "CheckLadderTriggers", null, "LadderTriggers", null);
            Install("Stock.PropellantGaugeLookup", typeof(ModuleEngines), "UpdatePropellantGauge", "GaugeLookup", null, null);
            Destroy(this);
        }

        private static void Install(string key, Type type, string name, string transpiler, string prefix, string finalizer)
        {
            if (!KerbalOverEngineering.Options.Settings.Enabled(key)) { return; }
            // Each key gets its own Harmony id, so UnpatchAll in the catch removes only this key's
            // patches.
            var harmony = new Harmony("KerbalOverEngineering." + key);
            try
            {
                // Patching stops unless the loaded game assembly has exactly this module version
                // id.
                if (typeof(Part).Assembly.ManifestModule.ModuleVersionId != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
                    throw new NotSupportedException("The stock assembly does not match KSP 1.12.5; event patches were not installed.");
                var method = AccessTools.DeclaredMethod(type, name);
                // A method that already carries any patch is refused, so these patches never stack
                // with others.
                if (method == null || Harmony.GetPatchInfo(method) != null) throw new NotSupportedException("Missing/already patched " + name);
                harmony.Patch(method,
                    prefix == null ? null : new HarmonyMethod(typeof(Bootstrap), prefix),
                    null,
                    transpiler == null ? null : new HarmonyMethod(typeof(Bootstrap), transpiler),
                    finalizer == null ? null : new HarmonyMethod(typeof(Bootstrap), finalizer));
                Debug.Log("[RALNOTRA EventPath] Applied " + key);
            }
            catch (Exception ex) { harmony.UnpatchAll(harmony.Id); Debug.LogError("[RALNOTRA EventPath] Disabled " + key + ": " + ex.Message); }
        }

        // StageManager.ActivateStage
        [ThreadStatic]
        private static System.Collections.Generic.List<System.Collections.Generic.List<Part>> owned;
        [ThreadStatic]
        private static System.Collections.Generic.Stack<System.Collections.Generic.List<Part>> free;
        [ThreadStatic]
        private static System.Collections.Generic.Stack<bool[]> colliderMasks;
        /// <summary>
        /// Built once at class initialisation from a dynamic method that skips visibility checks to
        /// read the private currentLadderTriggers field, so callers get the live list itself.
        /// </summary>
        private static readonly Func<KerbalEVA, System.Collections.Generic.List<Collider>> Triggers = TriggerReader();

        private static System.Func<KerbalEVA, System.Collections.Generic.List<UnityEngine.Collider>> TriggerReader()
        {
            var method = new System.Reflection.Emit.DynamicMethod("RALNOTRA_EvaTriggers",
                typeof(System.Collections.Generic.List<UnityEngine.Collider>), new[] { typeof(KerbalEVA) },
                typeof(Bootstrap), true);
            var gen = method.GetILGenerator();
            gen.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
            gen.Emit(System.Reflection.Emit.OpCodes.Ldfld, AccessTools.Field(typeof(KerbalEVA), "currentLadderTriggers"));
            gen.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (System.Func<KerbalEVA, System.Collections.Generic.List<UnityEngine.Collider>>)method.CreateDelegate(
                typeof(System.Func<KerbalEVA, System.Collections.Generic.List<UnityEngine.Collider>>));
        }
        /// <summary>
        /// Exactly one List&lt;Part&gt; constructor call must be found; it becomes a static call to
        /// RentStage, which leaves a list on the stack just as the constructor did, and copying the
        /// instruction keeps its labels. Any other count throws, so Install unpatches.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<CodeInstruction> StageLists(System.Collections.Generic.IEnumerable<CodeInstruction> source)
        { int count = 0; foreach (var instruction in source) { if (instruction.opcode == System.Reflection.Emit.OpCodes.Newobj && Equals(instruction.operand, AccessTools.Constructor(typeof(System.Collections.Generic.List<Part>)))) { var replacement = new CodeInstruction(instruction); replacement.opcode = System.Reflection.Emit.OpCodes.Call; replacement.operand = AccessTools.Method(typeof(Bootstrap), nameof(RentStage)); count++; yield return replacement; } else { yield return instruction; } } if (count != 1) throw new NotSupportedException("StageManager.ActivateStage must allocate one activation list."); }
        /// <summary>
        /// Harmony passes __state from this prefix to the finalizer; it records how many lists were
        /// already rented, so nested calls reclaim only their own.
        /// </summary>
        private static void EnterStage(out int __state) { if (owned == null) owned = new System.Collections.Generic.List<System.Collections.Generic.List<Part>>(); __state = owned.Count; }

        private static Exception LeaveStage(int __state, Exception __exception)
        {
            // Lists rented above the recorded depth are removed newest first, cleared and pushed
            // onto the free stack; for example, depth 2 on entry and 3 on exit returns just the
            // third list.
            if (owned != null) while (owned.Count > __state)
            {
                var list = owned[owned.Count - 1];
                owned.RemoveAt(owned.Count - 1);
                list.Clear();
                free.Push(list);
            }
            // Returning the exception unchanged makes Harmony rethrow it, so lists are reclaimed
            // on both normal and failing exits.
            return __exception;
        }
        /// <summary>
        /// Reuses a pooled list when one is free, otherwise allocates one, and records it in owned
        /// so LeaveStage can reclaim it.
        /// </summary>
        public static System.Collections.Generic.List<Part> RentStage()
        { if (free == null) free = new System.Collections.Generic.Stack<System.Collections.Generic.List<Part>>(); var list = free.Count == 0 ? new System.Collections.Generic.List<Part>() : free.Pop(); owned.Add(list); return list; }

        // KerbalEVA.CheckLadderTriggers: reuse collider flags and drop disabled triggers in one pass.
        private static bool LadderTriggers(KerbalEVA __instance)
        {
            // This prefix returns false on every path, so the original CheckLadderTriggers never
            // runs, even for an empty list.
            var triggers = Triggers(__instance);
            int count = triggers.Count;
            if (count == 0) return false;
            if (colliderMasks == null) colliderMasks = new System.Collections.Generic.Stack<bool[]>();
            var drop = colliderMasks.Count == 0 ? new bool[count] : colliderMasks.Pop();
            // A pooled array that is too short grows to at least double its length; for example,
            // length 4 with 5 triggers becomes 8.
            if (drop.Length < count) Array.Resize(ref drop, Math.Max(count, drop.Length * 2));
            try
            {
                // Null or destroyed entries are marked along with disabled colliders, so all of
                // them are dropped.
                for (int i = 0; i < count; i++) drop[i] = triggers[i] == null || !triggers[i].enabled;
                // Kept entries shift down in order; for example, drop flags [false, true, false]
                // move the third trigger to index 1 and cut the list to 2.
                int write = 0;
                for (int i = 0; i < count; i++) if (!drop[i])
                {
                    if (write != i) triggers[write] = triggers[i];
                    write++;
                }
                if (write != count) triggers.RemoveRange(write, count - write);
            }
            finally { colliderMasks.Push(drop); }
            return false;
        }

        // ModuleEngines.UpdatePropellantGauge: replace the ContainsKey check and the indexer
        // reads with a single TryGetValue into a local.
        public static System.Collections.Generic.IEnumerable<CodeInstruction> GaugeLookup(System.Collections.Generic.IEnumerable<CodeInstruction> source, System.Reflection.Emit.ILGenerator generator)
        {
            var t = typeof(System.Collections.Generic.Dictionary<Propellant, KSP.UI.Screens.ProtoStageIconInfo>);
            // Each ContainsKey call becomes ldloca plus TryGetValue, leaving the bool where
            // ContainsKey's result was and the value in the new local. Each indexer read pops its
            // key and dictionary and loads that local. Labels and exception blocks move to the
            // first emitted instruction, so jumps still land correctly.
            var contains = AccessTools.Method(t, "ContainsKey"); var item = AccessTools.PropertyGetter(t, "Item"); var local = generator.DeclareLocal(typeof(KSP.UI.Screens.ProtoStageIconInfo));
            int found = 0, replaced = 0;
            foreach (var instruction in source)
            {
                if (instruction.Calls(contains)) { var value = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloca, local); value.labels.AddRange(instruction.labels); value.blocks.AddRange(instruction.blocks); yield return value; yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Callvirt, AccessTools.Method(t, "TryGetValue")); found++; }
                else if (instruction.Calls(item)) { var popKey = new CodeInstruction(System.Reflection.Emit.OpCodes.Pop); popKey.labels.AddRange(instruction.labels); popKey.blocks.AddRange(instruction.blocks); yield return popKey; yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Pop); yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, local); replaced++; }
                else yield return instruction;
            }
            // One ContainsKey and two indexer reads are required; any other shape throws, so
            // Install removes the patch.
            if (found != 1 || replaced != 2) throw new NotSupportedException("The propellant gauge no longer uses the expected dictionary lookups.");
        }
    }
}
