// Stand-in for the game's scene objects whose event subscriptions the lifetime payloads
// (016 commnet-lifetime, 019 scene-lifetime, 025 partset-lifetime) mend: CommNetVessel, MapView
// with TimingManager, StageGroup with the delta-v events, PartSet with the resource flow events.
// Each keeps the stock subscribe/forget pattern those payloads look for.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class VesselModule : MonoBehaviour { }

public partial class MapObject : MonoBehaviour { }

public enum DeltaVSituationOptions { SeaLevel, Altitude, Vacuum }

public partial class ShipConstruct { }

public static partial class GameEvents
{
    public static EventData<MapObject> onPlanetariumTargetChanged = new EventData<MapObject>("onPlanetariumTargetChanged");
    public static EventData<DeltaVSituationOptions> onDeltaVAppAtmosphereChanged = new EventData<DeltaVSituationOptions>("onDeltaVAppAtmosphereChanged");
    public static EventVoid onDeltaVAppInfoItemsChanged = new EventVoid("onDeltaVAppInfoItemsChanged");
    public static EventData<HostedFromToAction<PartResource, bool>> onPartResourceFlowStateChange =
        new EventData<HostedFromToAction<PartResource, bool>>("onPartResourceFlowStateChange");
    public static EventData<HostedFromToAction<PartResource, PartResource.FlowMode>> onPartResourceFlowModeChange =
        new EventData<HostedFromToAction<PartResource, PartResource.FlowMode>>("onPartResourceFlowModeChange");
}

namespace CommNet
{
    /// <summary>Follows the map focus; stock OnDestroy subscribes the handler once more instead of removing it.</summary>
    public partial class CommNetVessel : VesselModule
    {
        public MapObject focus;
        protected virtual void Start() { GameEvents.onPlanetariumTargetChanged.Add(OnMapFocusChange); }
        protected virtual void OnMapFocusChange(MapObject target) { focus = target; }
        protected virtual void OnDestroy() { GameEvents.onPlanetariumTargetChanged.Add(OnMapFocusChange); }
    }
}

/// <summary>Per-stage callback lists run once a frame in LateUpdate, as the game's timing manager does.</summary>
public partial class TimingManager : MonoBehaviour
{
    public enum TimingStage { ObscenelyEarly = 0, Early = 1, Precalc = 2, Earlyish = 4, Normal = 8, FashionablyLate = 16, FlightIntegrator = 32, Late = 64, BetterLateThanNever = 128 }
    public delegate void UpdateAction();
    private static readonly Dictionary<TimingStage, List<UpdateAction>> late = new Dictionary<TimingStage, List<UpdateAction>>();

    public static void LateUpdateAdd(TimingStage stage, UpdateAction action)
    {
        if (!late.TryGetValue(stage, out var list)) late[stage] = list = new List<UpdateAction>();
        list.Add(action);
    }
    public static void LateUpdateRemove(TimingStage stage, UpdateAction action)
    {
        if (late.TryGetValue(stage, out var list)) list.Remove(action);
    }
    public static int LateUpdateCount(TimingStage stage) => late.TryGetValue(stage, out var list) ? list.Count : 0;
    private void LateUpdate()
    {
        foreach (var list in late.Values)
            foreach (UpdateAction action in list.ToArray()) action();
    }
}

/// <summary>The late update MapView registers in Awake; stock OnDestroy leaves it registered.</summary>
public partial class MapView : MonoBehaviour
{
    public int lateUpdates;
    private void OnLateUpdate() { lateUpdates++; }
}

namespace KSP.UI.Screens
{
    /// <summary>A staging group following the delta-v app; stock OnDestroy keeps both subscriptions.</summary>
    public partial class StageGroup : MonoBehaviour
    {
        public DeltaVSituationOptions situation;
        public int refreshes;
        private void Awake()
        {
            GameEvents.onDeltaVAppAtmosphereChanged.Add(DeltaVAppAtmosphereChanged);
            GameEvents.onDeltaVAppInfoItemsChanged.Add(DeltaVCalcsCompleted);
        }
        private void DeltaVAppAtmosphereChanged(DeltaVSituationOptions value) { situation = value; refreshes++; }
        private void DeltaVCalcsCompleted() { refreshes++; }
        private void OnDestroy() { refreshes = 0; }
    }
}

/// <summary>A resource set of a vessel or ship; HookEvents subscribes its flow handlers, nothing removes them.</summary>
public partial class PartSet
{
    protected Vessel vessel;
    protected ShipConstruct ship;
    public int flowChanges;

    public PartSet(Vessel vessel) { this.vessel = vessel; targetParts = new HashSet<Part>(vessel.parts); HookEvents(); }

    protected void HookEvents()
    {
        GameEvents.onPartResourceFlowStateChange.Add(OnFlowStateChange);
        GameEvents.onPartResourceFlowModeChange.Add(OnFlowModeChange);
    }
    protected void OnFlowStateChange(GameEvents.HostedFromToAction<PartResource, bool> data) { flowChanges++; }
    protected void OnFlowModeChange(GameEvents.HostedFromToAction<PartResource, PartResource.FlowMode> data) { flowChanges++; }
}
