// Stand-in for the game's flight integrator passes that 041 takes over (aerodynamics, mass,
// thermal radiation and occlusion), the settings it caches, its thermal graph (PartThermalData,
// OcclusionData with its cones and cylinders) and VesselPrecalculate's physics statistics.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class VesselModule
{
    public Vessel vessel;
}

public partial class FlightIntegrator
{
    public bool cacheApplyDrag = true, cacheApplyDragToNonPhysicsParts = true, cacheDragUsesAcceleration;
    public float cacheDragMultiplier = 1f, cacheAngularDragMultiplier = 1f;
    public double cacheDragCubeMultiplier = 0.1d, cacheBodyLiftMultiplier = 1d;
    public double cacheBuoyancyWaterAngularDragScalar = 0.001d, pseudoReDragMult = 1d;
    public double cacheStandardSpecificHeatCapacity = 800d, cacheRadiationFactor = 1d;
    public CelestialBody currentMainBody;
    public double mach, densityThermalLerp, solarFlux;
    public double bodyEmissiveFlux, bodyAlbedoFlux, backgroundRadiationTemp = 2.7d, backgroundRadiationTempExposed = 2.7d;
    public Vector3d sunVector, nVel;
    public bool wasMachConvectionEnabled, recreateThermalGraph = true;
    public List<PartThermalData> partThermalDataList = new List<PartThermalData>();
    public int partThermalDataCount;
    public List<OcclusionData> occlusionSun = new List<OcclusionData>(), occlusionBody = new List<OcclusionData>(),
        occlusionConv = new List<OcclusionData>();
    public OcclusionCylinder[] occludersSun = new OcclusionCylinder[0], occludersBody = new OcclusionCylinder[0];
    public OcclusionCone[] occludersConvection = new OcclusionCone[0];
    public int occludersConvectionCount;

    /// <summary>Rebuilds the per-part thermal and occlusion records from the vessel's parts when asked to.</summary>
    public void CheckThermalGraph()
    {
        if (!recreateThermalGraph) return;
        partThermalDataList.Clear();
        occlusionSun.Clear(); occlusionBody.Clear(); occlusionConv.Clear();
        foreach (Part part in vessel.parts) {
            var data = new PartThermalData(part);
            partThermalDataList.Add(data);
            occlusionSun.Add(new OcclusionData(data));
            occlusionBody.Add(new OcclusionData(data));
            occlusionConv.Add(new OcclusionData(data));
        }
        partThermalDataCount = partThermalDataList.Count;
        occludersSun = new OcclusionCylinder[partThermalDataCount];
        occludersBody = new OcclusionCylinder[partThermalDataCount];
        occludersConvection = new OcclusionCone[partThermalDataCount];
        recreateThermalGraph = false;
    }

    public double CalculateDragValue(Part part) => part.DragCubes.AreaDrag * cacheDragCubeMultiplier;
    public double CalculateAerodynamicArea(Part part) => part.DragCubes.Area * cacheDragCubeMultiplier;
    public double CalculateAreaExposed(Part part) => part.DragCubes.None ? part.radiativeArea : part.DragCubes.ExposedArea;

    /// <summary>Drag along the flow, against the part's motion through the air.</summary>
    public void ApplyAeroDrag(Part part, Rigidbody rb, ForceMode mode) => rb.AddForce(-part.dragVectorDir * part.dragScalar, mode);

    /// <summary>The skin's share of the thermal mass: its area times its mass per area (kg per m², in tonnes).</summary>
    public void SetSkinThermalMass(Part part) =>
        part.skinThermalMass = part.radiativeArea * part.skinMassPerArea * 0.001 * cacheStandardSpecificHeatCapacity * part.thermalMassModifier;

    /// <summary>Drag from the part's own drag cube along its velocity through the air.</summary>
    public void UpdateAerodynamics(Part part)
    {
        part.dragVector = part.rb != null ? part.rb.velocity + (Vector3)Krakensbane.GetFrameVelocity() : Vector3.zero;
        part.dragVectorSqrMag = part.dragVector.sqrMagnitude;
        part.dragVectorMag = Mathf.Sqrt(part.dragVectorSqrMag);
        part.dragVectorDir = part.dragVectorMag > 0f ? part.dragVector / part.dragVectorMag : Vector3.zero;
        part.dynamicPressurekPa = 0.0005 * part.atmDensity * part.dragVectorSqrMag;
        part.dragScalar = (float)(part.dynamicPressurekPa * CalculateDragValue(part)) * cacheDragMultiplier;
        if (part.rb != null && cacheApplyDrag && part.dragScalar != 0f) ApplyAeroDrag(part, part.rb, ForceMode.Force);
    }

    public void UpdateMassStats()
    {
        foreach (Part part in vessel.parts) {
            part.resourceMass = part.GetResourceMass(out part.resourceThermalMass);
            part.physicsMass = part.mass + part.resourceMass;
            if (part.rb != null) part.rb.mass = Mathf.Max((float)part.physicsMass, part.partInfo.MinimumRBMass);
        }
    }

    /// <summary>Without occlusion every part sees the sun, the body and the flow whole.</summary>
    public void UpdateOcclusionSolar() { foreach (PartThermalData data in partThermalDataList) data.sunAreaMultiplier = 1d; }
    public void UpdateOcclusionBody() { foreach (PartThermalData data in partThermalDataList) data.bodyAreaMultiplier = 1d; }
    public void UpdateOcclusionConvection()
    {
        foreach (PartThermalData data in partThermalDataList)
            data.convectionAreaMultiplier = data.convectionCoeffMultiplier = data.convectionTempMultiplier = 1d;
    }

    public void PrecalcRadiation(PartThermalData ptd)
    {
        ptd.emissScalar = ptd.part.emissiveConstant * cacheRadiationFactor * 0.001;
        ptd.absorbScalar = ptd.part.absorptiveConstant * cacheRadiationFactor * 0.001;
        ptd.sunFlux = vessel.directSunlight ? ptd.absorbScalar * solarFlux : 0d;
        ptd.expFlux = ptd.sunFlux * GetSunArea(ptd);
    }

    public double GetSunArea(PartThermalData ptd) => CubeArea(ptd.part, sunVector) * ptd.sunAreaMultiplier;
    public double GetBodyArea(PartThermalData ptd) => CubeArea(ptd.part, -vessel.upAxis) * ptd.bodyAreaMultiplier;

    private static double CubeArea(Part part, Vector3 direction) => part.DragCubes.None ? 0d :
        part.DragCubes.GetCubeAreaDir(part.partTransform.InverseTransformDirection(direction), part.DragCubes.areaOccluded);
}

public partial class PartThermalData
{
    public Part part;
    public bool exposed = true;
    public double expFlux, unexpFlux, sunFlux, bodyFlux, emissScalar, absorbScalar, brtUnexposed, brtExposed;
    public double sunAreaMultiplier = 1d, bodyAreaMultiplier = 1d;
    public double convectionTempMultiplier = 1d, convectionCoeffMultiplier = 1d, convectionAreaMultiplier = 1d;
    public PartThermalData(Part part) { this.part = part; }
}

/// <summary>One part's projection across a direction (sun, body or flow), ordered by its furthest depth.</summary>
public partial class OcclusionData : IComparable<OcclusionData>
{
    public PartThermalData ptd;
    public Part part;
    public OcclusionCone convCone = new OcclusionCone();
    public OcclusionCylinder sunCyl = new OcclusionCylinder(), bodyCyl = new OcclusionCylinder();
    public Vector3 boundsCenter, projectedCenter;
    public Vector2 minExtents, maxExtents, extents, center;
    public double minimumDot, maximumDot, centroidDot, projectedRadius, projectedArea, invFineness, maxWidthDepth;

    public OcclusionData(PartThermalData ptd) { this.ptd = ptd; part = ptd.part; }

    public int CompareTo(OcclusionData other) => maximumDot.CompareTo(other.maximumDot);

    /// <summary>
    /// Area shared by two circles of radii r1 and r2 whose centres are sqrt(d2) apart, as a
    /// fraction of the second circle's area.
    /// </summary>
    public static double AreaOfIntersection(double r1, double r2, double d2)
    {
        double d = Math.Sqrt(d2);
        if (d >= r1 + r2) return 0d;
        if (d <= Math.Abs(r1 - r2)) return r1 >= r2 ? 1d : r1 * r1 / (r2 * r2);
        double a = r1 * r1 * Math.Acos((d2 + r1 * r1 - r2 * r2) / (2d * d * r1));
        double b = r2 * r2 * Math.Acos((d2 + r2 * r2 - r1 * r1) / (2d * d * r2));
        double c = 0.5 * Math.Sqrt((-d + r1 + r2) * (d + r1 - r2) * (d - r1 + r2) * (d + r1 + r2));
        return (a + b - c) / (Math.PI * r2 * r2);
    }
}

/// <summary>The rectangle a part shadows with, centred on the origin, and the offset that centres a target on it.</summary>
public partial class OcclusionCylinder
{
    public Vector2 offset, extents;
    public void Setup(OcclusionData data) { offset = Vector2.zero - data.center; extents = data.extents; }
}

/// <summary>A part's shadow in the flow: its rectangle plus the shock cone from its nose.</summary>
public partial class OcclusionCone
{
    public Vector2 offset, extents;
    public Vector3 center;
    public double radius, shockNoseDot, shockAngle;
    public double shockConvectionTempMult, shockConvectionCoeffMult;
    public double occludeConvectionTempMult, occludeConvectionCoeffMult, occludeConvectionAreaMult;

    /// <summary>
    /// The shock cone opens at the Mach angle omega from the part's nose. Behind the shock the
    /// flow is hotter and slower by delta; directly behind the part (the rectangle) it is cooler
    /// and covers less area, the more so the stronger the shock.
    /// </summary>
    public void Setup(OcclusionData data, double logMach, double omega, double delta)
    {
        offset = Vector2.zero - data.center;
        extents = data.extents;
        center = data.projectedCenter;
        radius = data.projectedRadius;
        shockNoseDot = data.maximumDot;
        shockAngle = omega;
        shockConvectionTempMult = 1d + delta * (logMach - 1d);
        shockConvectionCoeffMult = 1d - 0.5 * delta;
        occludeConvectionTempMult = 1d - 0.5 * delta;
        occludeConvectionCoeffMult = 1d - delta;
        occludeConvectionAreaMult = 1d - delta;
    }
}

public partial class VesselPrecalculate : MonoBehaviour
{
    public Vessel vessel;
    public bool firstStatsRunComplete;
    public Vector3d worldSurfacePos;
    public QuaternionD worldSurfaceRot = new QuaternionD(0, 0, 0, 1);

    /// <summary>Total mass, centre of mass and mean velocity of the vessel's rigid parts.</summary>
    public void CalculatePhysicsStats()
    {
        double mass = 0d;
        Vector3d center = Vector3d.zero, velocity = Vector3d.zero;
        foreach (Part part in vessel.parts) {
            if (part.rb == null) continue;
            mass += part.physicsMass;
            center += (Vector3d)part.rb.worldCenterOfMass * part.physicsMass;
            velocity += (Vector3d)part.rb.velocity * part.physicsMass;
        }
        if (mass > 0d) {
            vessel.totalMass = mass;
            vessel.CoMD = center * (1d / mass);
            vessel.CoM = vessel.CoMD;
            vessel.rb_velocityD = velocity * (1d / mass);
            vessel.rb_velocity = vessel.rb_velocityD;
        }
        firstStatsRunComplete = true;
    }
}
