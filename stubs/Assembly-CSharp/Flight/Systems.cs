// Stand-in for the game's per-frame flight systems on loaded vessels: the resource library (from
// the RESOURCE_DEFINITION configs), a vessel's crossfeed sets and a part's resource requests,
// PartModule loading, ModuleEngines (propellants from its PROPELLANT nodes, a stage gauge each,
// drawing them through the crossfeed set each physics frame), Part.Update's module dispatch, the
// flight integrator's FixedUpdate passes with the body's atmosphere and sunlight, a solar panel
// tracking the sun, the delta-v simulation (VesselDeltaV) of the active vessel's stage, parts' crew
// and the portrait gallery filling at start.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class PartResourceLibrary
{
    private static PartResourceLibrary instance;
    public Dictionary<string, PartResourceDefinition> resourceDefinitions = new Dictionary<string, PartResourceDefinition>();

    /// <summary>Built from every RESOURCE_DEFINITION config the game database loaded.</summary>
    public static PartResourceLibrary Instance {
        get {
            if (instance != null) return instance;
            instance = new PartResourceLibrary();
            foreach (UrlDir.UrlConfig url in GameDatabase.Instance.root.AllConfigs) {
                ConfigNode node = url.config;
                if (node.name == "RESOURCE_DEFINITION") instance.resourceDefinitions[node.GetValue("name")] = new PartResourceDefinition(node.GetValue("name"),
                    instance.resourceDefinitions.Count + 1, float.Parse(node.GetValue("density") ?? "0", CultureInfo.InvariantCulture),
                    double.Parse(node.GetValue("specificHeatCapacity") ?? "800", CultureInfo.InvariantCulture));
            }
            return instance;
        }
    }

    public PartResourceDefinition GetDefinition(string name) => resourceDefinitions.TryGetValue(name, out var found) ? found : null;
}

public partial class PartSet
{
    /// <summary>Draws demand of one resource from the set's parts, by priority when usePri.</summary>
    public double RequestResource(Part part, int id, double demand, bool usePri, bool simulate = false) =>
        ProcessRequest(part, GetOrCreateList(id, true, simulate), demand, usePri, true, simulate);
}

public partial class Part
{
    public PartSet crossfeedPartSet;
    public int CrewCapacity;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();

    /// <summary>Takes demand units of a resource from the part's crossfeed set; returns what it got.</summary>
    public double RequestResource(int id, double demand) => crossfeedPartSet != null ? crossfeedPartSet.RequestResource(this, id, demand, true) : 0d;

    private void Update() { if (HighLogic.LoadedSceneIsFlight) ModulesOnUpdate(); }
}

public partial class Vessel
{
    public VesselPrecalculate precalc;
    public double atmDensity;

    /// <summary>One crossfeed set over the vessel's parts (the host's parts feed each other), for flight and simulation.</summary>
    public void UpdateResourceSets()
    {
        resourcePartSet = new PartSet(this);
        var crossfeed = new PartSet(this);
        crossfeedSets = new List<PartSet> { crossfeed };
        simulationCrossfeedSets = crossfeedSets;
        foreach (Part part in parts) part.crossfeedPartSet = part.simulationCrossfeedPartSet = crossfeed;
    }
}

public partial class CelestialBody
{
    public bool atmosphere;
    public double atmosphereDepth, atmDensityASL;

    /// <summary>Air density falling off exponentially with height, zero above the atmosphere.</summary>
    public double GetDensity(double altitude) =>
        atmosphere && altitude >= 0d && altitude < atmosphereDepth ? atmDensityASL * Math.Exp(-altitude * 12.5 / atmosphereDepth) : 0d;
}

public partial class PartModule
{
    public virtual void OnLoad(ConfigNode node) { }
    public void Load(ConfigNode node) => OnLoad(node);
}

public partial class Propellant
{
    public float ratio;
    public PartResourceDefinition resourceDef;
}

public partial class ModuleEngines
{
    public bool EngineIgnited;
    public float currentThrottle;
    public FloatCurve atmosphereCurve = new FloatCurve();

    /// <summary>Reads the engine's state, thrust, Isp curve and PROPELLANT nodes (name, ratio).</summary>
    public override void OnLoad(ConfigNode node)
    {
        bool.TryParse(node.GetValue("EngineIgnited"), out EngineIgnited);
        float.TryParse(node.GetValue("currentThrottle"), NumberStyles.Float, CultureInfo.InvariantCulture, out currentThrottle);
        if (node.GetValue("maxThrust") != null) maxThrust = float.Parse(node.GetValue("maxThrust"), CultureInfo.InvariantCulture);
        foreach (ConfigNode curve in node.GetNodes("atmosphereCurve"))
            foreach (ConfigNode.Value key in curve.values) {
                string[] pair = key.value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                atmosphereCurve.Add(float.Parse(pair[0], CultureInfo.InvariantCulture), float.Parse(pair[1], CultureInfo.InvariantCulture));
            }
        foreach (ConfigNode propellantNode in node.GetNodes("PROPELLANT")) {
            PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(propellantNode.GetValue("name"));
            if (definition != null) propellants.Add(new Propellant(definition.id) { name = definition.name, displayName = definition.name,
                resourceDef = definition, ratio = float.Parse(propellantNode.GetValue("ratio"), CultureInfo.InvariantCulture) });
        }
    }

    public override void OnStart(StartState state) { foreach (Propellant propellant in propellants) AddPropellantGauge(propellant); }

    /// <summary>Units of propellant per unit of its ratio per second at full thrust: the mass flow
    /// thrust and vacuum Isp give, over the mixture's density.</summary>
    public double MaxFlowUnits()
    {
        double mixture = 0d;
        foreach (Propellant propellant in propellants) mixture += propellant.ratio * propellant.resourceDef.density;
        return mixture > 0d ? maxThrust / (atmosphereCurve.Evaluate(0f) * 9.80665) / mixture : 0d;
    }

    /// <summary>
    /// A running engine takes each propellant's share of its flow through the crossfeed set,
    /// thrusts in proportion to the least supplied share, and shows each propellant's remaining
    /// fraction on its gauge.
    /// </summary>
    private void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || !EngineIgnited || propellants.Count == 0) return;
        double units = MaxFlowUnits() * currentThrottle * Time.fixedDeltaTime;
        double supplied = 1d;
        foreach (Propellant propellant in propellants) {
            double wanted = units * propellant.ratio;
            if (wanted > 0d) supplied = Math.Min(supplied, part.RequestResource(propellant.id, wanted) / wanted);
            part.crossfeedPartSet?.GetConnectedResourceTotals(propellant.id, out propellant.currentAmount, out propellant.totalResourceCapacity, true, false);
            UpdatePropellantGauge(propellant);
        }
        finalThrust = (float)(maxThrust * currentThrottle * supplied);
        if (finalThrust > 0f) EngineExhaustDamage();
    }
}

public partial class FlightIntegrator
{
    /// <summary>
    /// Each physics frame on a loaded vessel: the air at the vessel's height, the vessel's physics
    /// stats, the thermal graph, mass stats, the three occlusion passes, radiation per part, then
    /// the forces from the root part down.
    /// </summary>
    private void FixedUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel.packed || vessel.rootPart == null || vessel.mainBody == null) return;
        currentMainBody = vessel.mainBody;
        vessel.atmDensity = currentMainBody.GetDensity(FlightGlobals.getAltitudeAtPos(vessel.transform.position, currentMainBody));
        mach = vessel.atmDensity > 0d && vessel.rootPart.rb != null ? vessel.rootPart.rb.velocity.magnitude / 340.29 : 0d;
        foreach (Part part in vessel.parts) {
            part.atmDensity = vessel.atmDensity;
            // Body lift acts along the drag cube's lift of the last step, turned into the world.
            part.bodyLiftDirection = part.partTransform.rotation * part.DragCubes.LiftForce;
        }
        Sunlight();
        if (vessel.precalc != null) vessel.precalc.CalculatePhysicsStats();
        CheckThermalGraph();
        UpdateMassStats();
        UpdateOcclusionSolar();
        UpdateOcclusionBody();
        UpdateOcclusionConvection();
        foreach (PartThermalData data in partThermalDataList) PrecalcRadiation(data);
        Integrate(vessel.rootPart);
    }

    /// <summary>
    /// The sun lies far along +x (the host's system has no sun body): the vessel is in its light
    /// unless the body is in between. The body gives back 35% of the sunlight it receives and
    /// emits as a 255 K black body (240 W/m² at its surface), both thinning with height.
    /// </summary>
    private void Sunlight()
    {
        Vector3d up = (Vector3d)vessel.transform.position - currentMainBody.position;
        double radius2 = currentMainBody.Radius * currentMainBody.Radius, dilution = Math.Min(1d, radius2 / up.sqrMagnitude);
        vessel.upAxis = up.sqrMagnitude > 0d ? up * (1d / Math.Sqrt(up.sqrMagnitude)) : Vector3d.up;
        sunVector = new Vector3d(1d, 0d, 0d);
        vessel.directSunlight = up.x > 0d || up.y * up.y + up.z * up.z > radius2;
        solarFlux = vessel.directSunlight ? 1360d : 0d;
        bodyEmissiveFlux = 240d * dilution;
        bodyAlbedoFlux = 1360d * 0.35 * dilution * Math.Max(0d, vessel.upAxis.x);
    }
}

/// <summary>A solar panel tracks the sun (the integrator's sun direction) each physics frame.</summary>
public partial class ModuleDeployableSolarPanel
{
    public bool sunTracking;
    public string blockingObject = "";

    public override void OnStart(StartState state) => secondaryTransform = part.transform;

    private void FixedUpdate()
    {
        FlightIntegrator integrator = HighLogic.LoadedSceneIsFlight && vessel != null ? vessel.GetComponent<FlightIntegrator>() : null;
        if (integrator != null) sunTracking = CalculateTrackingLOS(integrator.sunVector, ref blockingObject);
    }
}

/// <summary>The delta-v simulation of a vessel: the stage of the active vessel's parts and its engines.</summary>
public partial class VesselDeltaV : VesselModule
{
    public DeltaVStageInfo currentStage;

    private void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || vessel != FlightGlobals.ActiveVessel) return;
        currentStage = new DeltaVStageInfo(vessel.parts);
        var engines = new List<DeltaVEngineInfo>();
        foreach (Part part in vessel.parts) {
            // The simulation starts from the parts' current resources.
            for (int i = 0; i < part.Resources.Count; i++) {
                PartResource resource = part.Resources[i];
                if (part.SimulationResources.Contains(resource.info.id)) part.SimulationResources.dict[resource.info.id].amount = resource.amount;
                else part.SimulationResources.Add(new PartResource(part, resource.info, resource.amount, resource.maxAmount));
            }
            ModuleEngines engine = part.FindModuleImplementing<ModuleEngines>();
            if (engine == null) continue;
            var info = new DeltaVEngineInfo(currentStage.GetPartInfo(part)) { isp = engine.atmosphereCurve.Evaluate(0f), flowUnits = engine.MaxFlowUnits() };
            foreach (Propellant propellant in engine.propellants) info.propellantInfo.Add(new DeltaVPropellantInfo(propellant));
            engines.Add(info);
        }
        currentStage.CalculateDeltaV(engines, 5d);
    }
}

public partial class DeltaVEngineInfo
{
    public double isp, flowUnits;
}

public partial class DeltaVStageInfo
{
    public double deltaVinVac;

    /// <summary>
    /// Burns the engines' propellants from their simulation crossfeed sets in steps of step seconds
    /// at full thrust until one runs short; the mass the fuel groups lost gives the stage's
    /// vacuum delta-v with the engines' mean Isp.
    /// </summary>
    public void CalculateDeltaV(List<DeltaVEngineInfo> engines, double step)
    {
        double startMass = 0d;
        foreach (DeltaVPartInfo info in partInfoDictionary.Values) startMass += info.part.mass + SimulationMass(info.part, null);
        List<DeltaVEngineResourcePartInfo> groups = GetEngineResourceParts(engines);
        double fuel = 0d;
        foreach (DeltaVEngineResourcePartInfo group in groups) fuel += SimulationMass(group.resourcePart.part, group.resourceIdsUsed);
        bool burning = engines.Count > 0;
        for (int i = 0; burning && i < 10000; i++)
            foreach (DeltaVEngineInfo engine in engines)
                foreach (DeltaVPropellantInfo propellant in engine.propellantInfo) {
                    Part part = engine.partInfo.part;
                    double demand = engine.flowUnits * propellant.propellant.ratio * step;
                    if (part.simulationCrossfeedPartSet.RequestResource(part, propellant.propellant.id, demand, true, true) < demand * 0.999999) burning = false;
                }
        foreach (DeltaVEngineResourcePartInfo group in groups) fuel -= SimulationMass(group.resourcePart.part, group.resourceIdsUsed);
        double isp = 0d;
        foreach (DeltaVEngineInfo engine in engines) isp += engine.isp / engines.Count;
        deltaVinVac = startMass > fuel ? isp * 9.80665 * Math.Log(startMass / (startMass - fuel)) : 0d;
    }

    private static double SimulationMass(Part part, List<int> ids)
    {
        double mass = 0d;
        for (int i = 0; i < part.SimulationResources.Count; i++) {
            PartResource resource = part.SimulationResources[i];
            if (ids == null || ids.Contains(resource.info.id)) mass += resource.amount * resource.info.density;
        }
        return mass;
    }
}

namespace KSP.UI.Screens.Flight
{
    public partial class KerbalPortraitGallery
    {
        /// <summary>The gallery shows the active vessel's crew from its first frame.</summary>
        private void Start() => StartRefresh(FlightGlobals.ActiveVessel);
    }
}
