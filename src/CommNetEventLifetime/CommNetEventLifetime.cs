/*
 * Rewrites CommNetVessel.OnDestroy through a Harmony transpiler so that its OnMapFocusChange
 * handler is removed from GameEvents.onPlanetariumTargetChanged instead of added. Install looks up
 * the method, declines if it already carries patches, then registers Rewrite. Rewrite requires
 * exactly one load of the event field, followed by exactly one Add call, with the handler's
 * function pointer pushed between them, before it swaps that call's target.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

public static class CommNetEventLifetime {
    private const string Id = "ralnotra.research.commnet-lifetime";

    public static string Install(string unused) {
        MethodInfo target = AccessTools.DeclaredMethod(typeof(CommNet.CommNetVessel), "OnDestroy");
        // Patch info from any Harmony instance, including this one, stops the install, so a
        // repeated Install call returns the message without patching twice.
        if (target == null || Harmony.GetPatchInfo(target) != null) {
            return "CommNetVessel.OnDestroy is unavailable or another plugin owns its lifecycle";
        }
        new Harmony(Id).Patch(target, transpiler: new HarmonyMethod(typeof(CommNetEventLifetime), "Rewrite"));
        return "Installed";
    }

    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        FieldInfo evt = AccessTools.DeclaredField(typeof(GameEvents), "onPlanetariumTargetChanged");
        MethodInfo add = AccessTools.DeclaredMethod(typeof(EventData<MapObject>), "Add");
        MethodInfo remove = AccessTools.DeclaredMethod(typeof(EventData<MapObject>), "Remove");
        MethodInfo callback = AccessTools.DeclaredMethod(typeof(CommNet.CommNetVessel), "OnMapFocusChange");
        int load = code.FindIndex(i => i.LoadsField(evt));
        int call = code.FindIndex(i => i.Calls(add));

        // A throw here stops the rewrite when the IL has a different shape; for example, a second
        // Add call anywhere makes FindLastIndex differ from call.
        if (evt == null || add == null || remove == null || callback == null || load < 0 || call <= load ||
            code.FindLastIndex(i => i.Calls(add)) != call ||
            code.FindLastIndex(i => i.LoadsField(evt)) != load ||
            !code.GetRange(load + 1, call - load - 1).Exists(i => (i.opcode == OpCodes.Ldftn || i.opcode == OpCodes.Ldvirtftn) && object.Equals(i.operand, callback))) {
            throw new System.InvalidOperationException("Unexpected CommNet focus lifetime IL");
        }
        // Only the called method changes; the event instance and the delegate pushed before it
        // stay as they were.
        code[call].operand = remove;
        return code;
    }
}
