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
    public static List<Vessel> Vessels => fetch != null ? fetch.vessels : new List<Vessel>();
    public static List<Vessel> VesselsLoaded => Vessels.Where(v => v != null && v.loaded).ToList();
    public static List<CelestialBody> Bodies => fetch != null ? fetch.bodies : new List<CelestialBody>();
    public static Vessel ActiveVessel => fetch != null ? fetch.activeVessel : null;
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
