/*
 * Installs Harmony postfixes on the OnDestroy methods of MapView and StageGroup that unregister
 * callbacks bound to the dying instance: one from TimingManager's late update and two from
 * GameEvents delta-v events. Install runs both installers and joins their status strings. Each
 * installer resolves the methods it needs and returns a message without patching if any is missing
 * or its OnDestroy already carries Harmony patches. The resolved MethodInfo fields are set before
 * patching, so the postfixes can read them.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

public static class SceneCallbackLifetime
{
    /// <summary>
    /// Harmony ID shared by both patches.
    /// </summary>
    private const string Id = "ralnotra.research.scene-callback-lifetime";
    private static MethodInfo mapLateUpdate;
    private static MethodInfo stageAtmosphere;
    private static MethodInfo stageCompleted;

    public static string Install(string unused)
    {
        return "MapView: " + InstallMapView() + System.Environment.NewLine
            + "StageGroup: " + InstallStageGroup();
    }

    private static string InstallMapView()
    {
        MethodInfo awake = AccessTools.DeclaredMethod(typeof(MapView), "Awake");
        MethodInfo destroy = AccessTools.DeclaredMethod(typeof(MapView), "OnDestroy");
        // A non-null patch info means some Harmony patch already exists, so this patch is skipped.
        if (awake == null || destroy == null || Harmony.GetPatchInfo(awake) != null
            || Harmony.GetPatchInfo(destroy) != null)
            return "MapView lifecycle unavailable or owned by another plugin";
        mapLateUpdate = FindMapCallback(awake);
        if (mapLateUpdate == null) return "Unsupported stock MapView registration layout";
        new Harmony(Id).Patch(destroy,
            postfix: new HarmonyMethod(typeof(SceneCallbackLifetime), "RemoveMapCallback"));
        return "Installed";
    }

    private static MethodInfo FindMapCallback(MethodInfo awake)
    {
        MethodInfo register = AccessTools.DeclaredMethod(typeof(TimingManager), "LateUpdateAdd");
        if (register == null) return null;
        List<CodeInstruction> code = PatchProcessor.GetOriginalInstructions(awake);
        // Exactly one LateUpdateAdd call must exist, preceded by the constant 8, ldarg.0, ldftn,
        // and newobj of UpdateAction(object, IntPtr), which is how an instance-method delegate is
        // built.
        int i = code.FindIndex(x => x.Calls(register));
        if (i < 4 || i != code.FindLastIndex(x => x.Calls(register))
            || !code[i - 4].LoadsConstant(8L) || code[i - 3].opcode != OpCodes.Ldarg_0
            || code[i - 2].opcode != OpCodes.Ldftn || code[i - 1].opcode != OpCodes.Newobj
            || !Equals(code[i - 1].operand, typeof(TimingManager.UpdateAction)
                .GetConstructor(new[] { typeof(object), typeof(System.IntPtr) })))
            return null;
        // The ldftn operand is the registered method; it is accepted only if it is a
        // parameterless, void, instance method declared on MapView.
        MethodInfo callback = code[i - 2].operand as MethodInfo;
        return callback != null && callback.DeclaringType == typeof(MapView) && !callback.IsStatic
            && callback.GetParameters().Length == 0 && callback.ReturnType == typeof(void)
            ? callback : null;
    }

    private static string InstallStageGroup()
    {
        MethodInfo destroy = AccessTools.DeclaredMethod(typeof(StageGroup), "OnDestroy");
        if (destroy == null || Harmony.GetPatchInfo(destroy) != null)
            return "StageGroup lifecycle unavailable or owned by another plugin";
        stageAtmosphere = AccessTools.DeclaredMethod(typeof(StageGroup),
            "DeltaVAppAtmosphereChanged", new[] { typeof(DeltaVSituationOptions) });
        stageCompleted = AccessTools.DeclaredMethod(typeof(StageGroup),
            "DeltaVCalcsCompleted", System.Type.EmptyTypes);
        if (stageAtmosphere == null || stageCompleted == null)
            return "Unsupported stock StageGroup callbacks";
        new Harmony(Id).Patch(destroy,
            postfix: new HarmonyMethod(typeof(SceneCallbackLifetime), "RemoveStageCallbacks"));
        return "Installed";
    }

    private static void RemoveMapCallback(MapView __instance)
    {
        // The delegate is rebuilt from the same target and method as the registered one, so the
        // remove call can match it by delegate equality.
        var action = (TimingManager.UpdateAction)System.Delegate.CreateDelegate(
            typeof(TimingManager.UpdateAction), __instance, mapLateUpdate);
        // Removal uses the Normal timing stage.
        TimingManager.LateUpdateRemove(TimingManager.TimingStage.Normal, action);
    }

    private static void RemoveStageCallbacks(StageGroup __instance)
    {
        var atmosphere = (EventData<DeltaVSituationOptions>.OnEvent)System.Delegate.CreateDelegate(
            typeof(EventData<DeltaVSituationOptions>.OnEvent), __instance, stageAtmosphere);
        var completed = (EventVoid.OnEvent)System.Delegate.CreateDelegate(
            typeof(EventVoid.OnEvent), __instance, stageCompleted);
        // Each handler is removed from the event whose delegate type it was built for.
        GameEvents.onDeltaVAppAtmosphereChanged.Remove(atmosphere);
        GameEvents.onDeltaVAppInfoItemsChanged.Remove(completed);
    }
}
