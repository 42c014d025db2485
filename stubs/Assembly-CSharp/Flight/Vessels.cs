// Stand-in for the game's flight registry and vessel model around Vessel: FlightGlobals (the
// flight scene's vessels, active vessel and bodies), CelestialBody, VesselModule, FlightIntegrator,
// ProtoVessel (the saved state that keeps its back-reference to the vessel) and PartSet.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch;
    public List<Vessel> vessels = new List<Vessel>();
    public List<CelestialBody> bodies = new List<CelestialBody>();
    public Vessel activeVessel;
    // Outside flight (no FlightGlobals object) the lists and the active vessel live here.
    private static readonly List<Vessel> looseVessels = new List<Vessel>();
    private static readonly List<CelestialBody> looseBodies = new List<CelestialBody>();
    private static Vessel looseActive;
    public static List<Vessel> Vessels => fetch != null ? fetch.vessels : looseVessels;
    public static List<Vessel> VesselsLoaded => Vessels.Where(v => v != null && v.loaded).ToList();
    public static List<CelestialBody> Bodies => fetch != null ? fetch.bodies : looseBodies;
    public static Vessel ActiveVessel {
        get => fetch != null ? fetch.activeVessel : looseActive;
        set { if (fetch != null) fetch.activeVessel = value; else looseActive = value; }
    }
    private void Awake() { fetch = this; }
}

public partial class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public double gravParameter;
}

public partial class Vessel
{
    public List<VesselModule> vesselModules = new List<VesselModule>();
    public ProtoVessel protoVessel;
    public PartSet resourcePartSet, simulationResourcePartSet;
    public List<PartSet> crossfeedSets, simulationCrossfeedSets;
}

public partial class VesselModule : MonoBehaviour { }

public partial class FlightIntegrator : VesselModule { }

public partial class ProtoVessel
{
    public Vessel vesselRef;
    public string vesselName;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
}

public partial class PartSet { }
