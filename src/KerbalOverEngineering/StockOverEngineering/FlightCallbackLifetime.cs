/*
 * Removes event subscriptions that four game components leave registered after they are destroyed,
 * by attaching a Harmony postfix to each one's OnDestroy. Install first requires the game module's
 * version id to equal a fixed value and every looked-up method and field to have the expected
 * shape, and throws otherwise; Awake catches the exception, unpatches this owner id and logs a
 * warning. Each postfix builds a delegate bound to the destroyed instance and the cached handler
 * method and removes it from the matching static event. The alarm postfix also walks both alarm
 * collections for maneuver alarms and destroys the scenario's cached sprites.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace StockOverEngineering;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class FlightCallbackLifetime : MonoBehaviour
{
    /// <summary>
    /// Harmony id, also used to undo partial patching when Install throws.
    /// </summary>
    private const string Owner = "StockOverEngineering.FlightCallbackLifetime";
    /// <summary>
    /// Handler methods cached so each postfix can rebuild the delegate the instance subscribed
    /// with.
    /// </summary>
    private static MethodInfo settingsChanged;
    private static MethodInfo mapExited;
    private static MethodInfo runwayLoaded;
    private static MethodInfo maneuverChanged;
    private static FieldInfo alarmTypes;
    private static FieldInfo alarms;
    /// <summary>
    /// The sprites field is declared on the type of the spriteMap field, not on the scenario
    /// itself.
    /// </summary>
    private static FieldInfo spriteMap;
    private static FieldInfo sprites;
    private static int autopilotReleased;
    private static int navBallReleased;
    private static int runwayReleased;
    private static int alarmsReleased;

    void Awake()
    {
        // Only runs when the "loading" startup option is on; the component destroys itself in both
        // cases.
        if (Quamevik.Menu.StartupOptions.Enabled("loading"))
        {
            var harmony = new Harmony(Owner);
            try
            {
                Install(harmony);
                Application.quitting += Report;
                Debug.Log("[QUAMEVIK Flight Callbacks] Installed.");
            }
            catch (Exception error)
            {
                harmony.UnpatchAll(Owner);
                Debug.LogWarning("[QUAMEVIK Flight Callbacks] " + error.Message);
            }
        }
        Destroy(this);
    }

    private static void Install(Harmony harmony)
    {
        // A module's version id changes whenever the assembly is rebuilt, so any other game build
        // stops Install before anything is patched.
        if (typeof(VesselAutopilotUI).Module.ModuleVersionId
            != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
        {
            throw new NotSupportedException("Stock flight subscriptions have not been reviewed for this build.");
        }
        // Method throws MissingMethodException for a missing or mismatched handler, which reaches
        // Awake's catch.
        settingsChanged = Method(typeof(VesselAutopilotUI), "onGameParametersChanged", Type.EmptyTypes);
        mapExited = Method(typeof(KSP.UI.Screens.Flight.NavBallToggle), "OnMapExited", Type.EmptyTypes);
        runwayLoaded = Method(typeof(RunwayCollisionHandler), "OnSectionLoaded", new[] { typeof(DestructibleBuilding) });
        maneuverChanged = Method(typeof(AlarmTypeManeuver), "OnManeuverNodeChanged",
            new[] { typeof(Vessel), typeof(PatchedConicSolver) });
        alarmTypes = AccessTools.DeclaredField(typeof(AlarmClockScenario), "alarmTypeList");
        alarms = AccessTools.DeclaredField(typeof(AlarmClockScenario), "alarms");
        spriteMap = AccessTools.DeclaredField(typeof(AlarmClockScenario), "alarmSprites");
        // A missing spriteMap leaves sprites null, which the check below turns into an exception.
        sprites = spriteMap == null ? null : AccessTools.DeclaredField(spriteMap.FieldType, "_sprites");
        // Exact field types are required because ReleaseAlarmScenario casts these values directly.
        if (alarmTypes == null || alarmTypes.FieldType != typeof(DictionaryValueList<Type, AlarmTypeBase>)
            || alarms == null || alarms.FieldType != typeof(DictionaryValueList<uint, AlarmTypeBase>)
            || sprites == null || sprites.FieldType != typeof(System.Collections.Generic.IDictionary<string, Sprite>))
        {
            throw new NotSupportedException("Stock alarm ownership fields have changed.");
        }
        // Patches are applied only after every check has passed.
        Patch(harmony, typeof(VesselAutopilotUI), "ReleaseAutopilot");
        Patch(harmony, typeof(KSP.UI.Screens.Flight.NavBallToggle), "ReleaseNavBall");
        Patch(harmony, typeof(RunwayCollisionHandler), "ReleaseRunway");
        Patch(harmony, typeof(AlarmClockScenario), "ReleaseAlarmScenario");
    }

    /// <summary>
    /// Only methods declared on the type itself, that are instance methods and that return void
    /// pass, matching the void delegate types built from them.
    /// </summary>
    private static MethodInfo Method(Type owner, string name, Type[] arguments)
    {
        var method = AccessTools.DeclaredMethod(owner, name, arguments);
        if (method == null || method.IsStatic || method.ReturnType != typeof(void))
        {
            throw new MissingMethodException(owner.FullName, name);
        }
        return method;
    }

    /// <summary>
    /// Adds the named static method of this class as a postfix to the type's own parameterless
    /// OnDestroy.
    /// </summary>
    private static void Patch(Harmony harmony, Type owner, string postfix)
    {
        harmony.Patch(Method(owner, "OnDestroy", Type.EmptyTypes), null,
            new HarmonyMethod(typeof(FlightCallbackLifetime), postfix));
    }

    /// <summary>
    /// The delegate has the same target and method as the instance's own handler, so Remove is
    /// given a delegate equal to the subscribed one; the counter counts calls, not confirmed
    /// removals.
    /// </summary>
    private static void ReleaseAutopilot(VesselAutopilotUI __instance)
    {
        var action = (EventVoid.OnEvent)Delegate.CreateDelegate(typeof(EventVoid.OnEvent), __instance, settingsChanged);
        GameEvents.OnGameSettingsApplied.Remove(action);
        autopilotReleased++;
    }

    private static void ReleaseNavBall(KSP.UI.Screens.Flight.NavBallToggle __instance)
    {
        var action = (EventVoid.OnEvent)Delegate.CreateDelegate(typeof(EventVoid.OnEvent), __instance, mapExited);
        GameEvents.OnMapExited.Remove(action);
        navBallReleased++;
    }

    private static void ReleaseRunway(RunwayCollisionHandler __instance)
    {
        var action = (EventData<DestructibleBuilding>.OnEvent)Delegate.CreateDelegate(
            typeof(EventData<DestructibleBuilding>.OnEvent), __instance, runwayLoaded);
        DestructibleBuilding.OnLoaded.Remove(action);
        runwayReleased++;
    }

    /// <summary>
    /// Type-registered alarms and active alarms are both walked, then every non-null sprite in the
    /// cached map is destroyed and the map is emptied.
    /// </summary>
    private static void ReleaseAlarmScenario(AlarmClockScenario __instance)
    {
        var types = (DictionaryValueList<Type, AlarmTypeBase>)alarmTypes.GetValue(__instance);
        var active = (DictionaryValueList<uint, AlarmTypeBase>)alarms.GetValue(__instance);
        if (types != null)
        {
            foreach (var alarm in types.Values)
            {
                ReleaseAlarm(alarm);
            }
        }
        if (active != null)
        {
            foreach (var alarm in active.Values)
            {
                ReleaseAlarm(alarm);
            }
        }
        // A missing map or sprite dictionary ends the call after the alarms are handled.
        var map = spriteMap.GetValue(__instance);
        var graphics = map == null ? null : (System.Collections.Generic.IDictionary<string, Sprite>)sprites.GetValue(map);
        if (graphics == null)
        {
            return;
        }
        foreach (var sprite in graphics.Values)
        {
            if (sprite != null)
            {
                Destroy(sprite);
            }
        }
        graphics.Clear();
    }

    /// <summary>
    /// Only maneuver alarms hold this handler; one delegate is removed from both the added and the
    /// removed maneuver events.
    /// </summary>
    private static void ReleaseAlarm(AlarmTypeBase alarm)
    {
        if (!(alarm is AlarmTypeManeuver))
        {
            return;
        }
        var callback = (EventData<Vessel, PatchedConicSolver>.OnEvent)Delegate.CreateDelegate(
            typeof(EventData<Vessel, PatchedConicSolver>.OnEvent), alarm, maneuverChanged);
        GameEvents.onManeuverAdded.Remove(callback);
        GameEvents.onManeuverRemoved.Remove(callback);
        alarmsReleased++;
    }

    /// <summary>
    /// Registered in Awake after a successful Install, so the totals are logged once when the
    /// application quits.
    /// </summary>
    private static void Report()
    {
        Debug.Log("[QUAMEVIK Flight Callbacks] autopilot=" + autopilotReleased
            + " navball=" + navBallReleased + " runway=" + runwayReleased + " alarms=" + alarmsReleased);
    }
}
