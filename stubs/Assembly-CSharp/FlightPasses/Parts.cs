// Stand-in for the part, vessel and body state the flight passes (041) read and write: Part's aero,
// thermal and mass fields, Vessel's physics summary, AvailablePart's mass floors, CelestialBody's
// ocean, the orbit driver, FlightGlobals' altitude queries and the flight settings.
using System.Collections.Generic;
using UnityEngine;

public partial class Part
{
    public class ForceHolder
    {
        public Vector3 force;
        public Vector3 pos;
        public ForceHolder(Vector3 force, Vector3 pos) { this.force = force; this.pos = pos; }
    }

    public List<ForceHolder> forces = new List<ForceHolder>();
    public Rigidbody servoRb;
    public bool isAttached;
    public bool packed;
    public DragCubeList dragCubes = new DragCubeList();
    public DragCubeList DragCubes => dragCubes;
    public bool ShieldedFromAirstream { get; set; }
    public bool angularDragByFI = true;
    public float angularDrag = 2f;
    public double aerodynamicArea, exposedArea, dynamicPressurekPa, submergedDynamicPressurekPa;
    public double atmDensity, staticPressureAtm, submergedPortion;
    public double waterAngularDragMultiplier = 1d;
    public Vector3 dragVector, dragVectorDirLocal;
    public float dragVectorSqrMag, dragVectorMag;
    public bool hasLiftModule, bodyLiftOnlyUnattachedLiftActual;
    public ILiftProvider bodyLiftOnlyProvider;
    public float bodyLiftMultiplier = 1f;
    public double submergedLiftScalar = 1d;
    public float resourceMass;
    public double resourceThermalMass, thermalMass, skinThermalMass, thermalMassReciprocal;
    public double thermalMassModifier = 1d, skinMassPerArea = 1d;
    public double physicsMass;
    public double temperature = 300d;
    public double emissiveConstant = 0.4d, absorptiveConstant = 0.25d;
    public double radiativeArea, skinExposedArea, skinExposedAreaFrac;
    /// <summary>The resource list under its backing name.</summary>
    public PartResourceList _resources => Resources;
}

public interface ILiftProvider
{
    bool IsLifting { get; }
}

public partial class AvailablePart
{
    public string title = "";
    public float MinimumMass = 0.0001f;
    public float MinimumRBMass = 0.0001f;
    /// <summary>The same floor under its field name.</summary>
    public float minimumRBMass => MinimumRBMass;
}

public partial class PartResourceDefinition
{
    public float _density => density;
    public double _specificHeatCapacity => specificHeatCapacity;
}

public partial class Vessel
{
    public bool packed, directSunlight, Landed, Splashed;
    public bool LandedOrSplashed => Landed || Splashed;
    public List<Part> Parts => parts;
    public Transform referenceTransform;
    public Transform ReferenceTransform => referenceTransform != null ? referenceTransform : transform;
    public Transform vesselTransform => transform;
    public Vector3d upAxis, CoMD, rb_velocityD, velocityD, angularVelocityD, graviticAcceleration;
    public Vector3 CoM, localCoM, rb_velocity, angularVelocity, MOI, angularMomentum, vesselSize;
    public double totalMass, radarAltitude;
    public OrbitDriver orbitDriver;
    public CelestialBody mainBody;
}

public partial class CelestialBody
{
    public bool ocean;
    public double oceanDensity = 1d;
    public double Radius = 600000d;
    public Vector3d position;
}

public partial class Orbit
{
    /// <summary>Position relative to the reference body, valid once Init has run.</summary>
    public Vector3d pos;
    public bool initialised;
    public void Init() { initialised = true; }
}

public partial class OrbitDriver : MonoBehaviour
{
    public Orbit orbit = new Orbit();
    public Vector3d pos;
    public bool Ready { get; private set; }

    /// <summary>Places the driver at its orbit's position.</summary>
    public void updateFromParameters(bool setPosition)
    {
        pos = orbit.pos;
        Ready = orbit.initialised;
    }
}

public partial class FlightGlobals
{
    /// <summary>Height above the body's mean radius (sea level).</summary>
    public static float getAltitudeAtPos(Vector3 position, CelestialBody body) =>
        (float)(Vector3d.Distance(position, body.position) - body.Radius);

    /// <summary>Squared distance from the body's centre minus the squared radius: negative below sea level.</summary>
    public static double GetSqrAltitude(Vector3 position, CelestialBody body) =>
        ((Vector3d)position - body.position).sqrMagnitude - body.Radius * body.Radius;
}

public partial struct Vector3d
{
    public static double Distance(Vector3d a, Vector3d b) => System.Math.Sqrt((a - b).sqrMagnitude);
}

public partial class GameSettings
{
    public static bool SURFACE_FX = true;
    public static bool FI_LOG_TEMP_ERROR = false;
}
