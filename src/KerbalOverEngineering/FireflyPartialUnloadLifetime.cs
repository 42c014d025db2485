/*
 * Changes Firefly's RemoveVesselFx(bool) so that a module that is no longer loaded, and that
 * earlier ran the method with true, continues into the code the original runs for false instead of
 * returning early. At main menu, if the option is enabled and the type exists, Install checks the
 * method body against a stored fingerprint, skips the patch when any transpiler is already
 * present, and applies Rewrite. The rewritten IL records modules through RecordUnload, and its
 * early-return path asks TakePartialUnload, with both sharing one static list of weak references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Quamevik.Menu;

namespace KerbalOverEngineering {
/// <summary>
/// Runs once, at main menu, and the component destroys itself after Awake on every path.
/// </summary>
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
internal sealed class FireflyPartialUnloadLifetime : MonoBehaviour {
    /// <summary>
    /// The expected MethodContract fingerprint of RemoveVesselFx; any other body leaves the method
    /// unpatched.
    /// </summary>
    private const string RemovalContract =
        "BA7447F10E1AA80DD7E2B381C289B2C0B53CDC0E18BBE6499FAA262B6E797031";
    /// <summary>
    /// Holds modules that ran the method with true. They are held weakly so the list does not keep
    /// modules alive, and TakePartialUnload drops entries whose target is gone.
    /// </summary>
    private static readonly List<WeakReference> PartialUnloads = new List<WeakReference>();

    private void Awake() {
        if (!StartupOptions.Enabled("firefly-effects")) {
            Destroy(this);
            return;
        }

        Type module = AccessTools.TypeByName("Firefly.AtmoFxModule");
        if (module != null) {
            Install(module);
        }
        Destroy(this);
    }

    private static void Install(Type module) {
        MethodInfo removal = AccessTools.DeclaredMethod(
            module, "RemoveVesselFx", new[] { typeof(bool) });
        // Matches also returns false when the method is not found and removal is null.
        if (!MethodContract.Matches(removal, RemovalContract)) return;

        var patches = Harmony.GetPatchInfo(removal);
        // The shape checks in Rewrite assume the unmodified body, so any existing transpiler
        // causes a skip.
        if (patches != null && patches.Transpilers.Count > 0) return;

        var harmony = new Harmony("ralnotra.firefly.partial-unload-lifetime");
        try {
            harmony.Patch(removal,
                transpiler: new HarmonyMethod(typeof(FireflyPartialUnloadLifetime), nameof(Rewrite)));
        } catch (Exception ex) {
            // Rewrite throws when its shape check fails, and removing this instance's patches
            // leaves the method as it was.
            harmony.UnpatchAll(harmony.Id);
            Debug.LogWarning("[RALNOTRA Firefly] Partial unload lifetime unavailable: " +
                ex.Message);
        }
    }

    private static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator,
        MethodBase original) {
        var code = instructions.ToList();
        Type module = original.DeclaringType;
        FieldInfo loaded = AccessTools.DeclaredField(module, "isLoaded");
        FieldInfo vessel = AccessTools.DeclaredField(module, "fxVessel");
        MethodInfo disposeBuffer = AccessTools.DeclaredMethod(
            module, "DestroyCommandBuffer");
        // disposal is -1 when the call is absent, which the check below rejects through disposal <
        // 4. destroyThenSkip is the first brtrue after the call.
        int disposal = code.FindIndex(item => item.Calls(disposeBuffer));
        int destroyThenSkip = code.FindIndex(disposal + 1, item =>
            item.opcode == OpCodes.Brtrue || item.opcode == OpCodes.Brtrue_S);

        // The method must open with "if (!isLoaded) return;" in four instructions, and after the
        // buffer call it must branch on the bool argument with a fall-through that loads fxVessel.
        // The ret and that ldarg.1 must carry no labels or blocks, so that the new code placed
        // before them is reached only by fall-through.
        if (code.Count < 6 ||
            code[0].opcode != OpCodes.Ldarg_0 ||
            code[1].opcode != OpCodes.Ldfld || !Equals(code[1].operand, loaded) ||
            code[2].opcode != OpCodes.Brtrue_S ||
            code[3].opcode != OpCodes.Ret ||
            disposal < 4 || vessel == null || destroyThenSkip < disposal + 2 ||
            destroyThenSkip + 2 >= code.Count ||
            code[destroyThenSkip - 1].opcode != OpCodes.Ldarg_1 ||
            code[destroyThenSkip + 1].opcode != OpCodes.Ldarg_0 ||
            code[destroyThenSkip + 2].opcode != OpCodes.Ldfld ||
            !Equals(code[destroyThenSkip + 2].operand, vessel) ||
            code[3].labels.Count != 0 || code[3].blocks.Count != 0 ||
            code[destroyThenSkip - 1].labels.Count != 0 ||
            code[destroyThenSkip - 1].blocks.Count != 0)
            throw new InvalidOperationException(
                "Firefly changed the partial unload control flow.");

        Label continueWhenAttached = generator.DefineLabel();
        Label destroyLight = generator.DefineLabel();
        // continueWhenAttached marks the code the original runs when the argument is false, and
        // destroyLight marks the original early ret.
        code[destroyThenSkip + 1].labels.Add(continueWhenAttached);
        code[3].labels.Add(destroyLight);
        // This insert is made at the higher index first so that index 3 stays correct for the
        // second insert. The call records this module, together with the argument, on each pass
        // that reaches the branch.
        code.InsertRange(destroyThenSkip - 1, new[] {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call,
                AccessTools.DeclaredMethod(
                    typeof(FireflyPartialUnloadLifetime), nameof(RecordUnload)))
        });
        // Placed after the isLoaded branch, so it runs only when the module is not loaded. With
        // true or a null fxVessel it returns as before; otherwise it jumps to the false-argument
        // code if TakePartialUnload finds an entry, and returns if not.
        code.InsertRange(3, new[] {
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Brtrue, destroyLight),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, vessel),
            new CodeInstruction(OpCodes.Brfalse, destroyLight),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call,
                AccessTools.DeclaredMethod(
                    typeof(FireflyPartialUnloadLifetime), nameof(TakePartialUnload))),
            new CodeInstruction(OpCodes.Brtrue, continueWhenAttached)
        });
        return code;
    }

    /// <summary>
    /// Clears any earlier entry for the module, so each module has at most one live entry, then
    /// records the module only when the argument is true.
    /// </summary>
    private static void RecordUnload(object module, bool onlyEnvelopes) {
        TakePartialUnload(module);
        if (onlyEnvelopes) PartialUnloads.Add(new WeakReference(module));
    }

    private static bool TakePartialUnload(object module) {
        bool owned = false;
        // Iterates backwards so RemoveAt does not shift entries not yet visited. Entries for this
        // module and collected entries are removed, and the result is true only if a live entry
        // for this module was found; for example, [dead, this] yields true and leaves the list
        // empty.
        for (int i = PartialUnloads.Count - 1; i >= 0; i--) {
            object candidate = PartialUnloads[i].Target;
            if (candidate != null && !ReferenceEquals(candidate, module)) continue;
            owned |= candidate != null;
            PartialUnloads.RemoveAt(i);
        }
        return owned;
    }
}
}
