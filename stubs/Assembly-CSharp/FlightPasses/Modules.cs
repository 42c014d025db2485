// Stand-in for the part modules whose flight passes 041 takes over: ModuleSurfaceFX (engine wash
// on the ground or sea), ModuleEngines' exhaust damage ray and ModuleDeployableSolarPanel's line of
// sight to the sun, with the thrust provider and the surface effect they feed.
using UnityEngine;

public interface IThrustProvider
{
    float GetCurrentThrust();
    float GetMaxThrust();
}

/// <summary>A surface effect that sums the wash of the modules feeding it.</summary>
public partial class SurfaceFX : MonoBehaviour
{
    public readonly System.Collections.Generic.List<ModuleSurfaceFX> sources = new System.Collections.Generic.List<ModuleSurfaceFX>();
    public void AddSource(ModuleSurfaceFX source) { if (!sources.Contains(source)) sources.Add(source); }
    public void RemoveSource(ModuleSurfaceFX source) => sources.Remove(source);
}

public partial class ModuleSurfaceFX : PartModule
{
    public enum SurfaceType { None = 0, Terrain = 1, Ocean = 2, Pad = 3 }
    public IThrustProvider engineModule;
    public Transform trf;
    public float fxMax = 1f, maxDistance = 10f, falloff = 2f;
    public float fxScale, scaledDistance, ScaledFX, distance;
    public bool raycastHit;
    public RaycastHit hitInfo;
    public SurfaceType hit;
    public Vector3 point, normal, rDir, Vsrf;
    public SurfaceFX srfFX, srfFXnext, padFX;

    /// <summary>Hands this module's wash to the effect at the hit surface.</summary>
    public void UpdateSrfFX(RaycastHit hitData)
    {
        srfFX ??= srfFXnext;
        if (srfFX != null) srfFX.AddSource(this);
    }

    /// <summary>Wash below the nozzle on whatever the nozzle's ray hits.</summary>
    public void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight || !GameSettings.SURFACE_FX || trf == null) return;
        fxScale = engineModule == null ? 0f : engineModule.GetCurrentThrust() / engineModule.GetMaxThrust() * fxMax;
        raycastHit = fxScale > 0f && Physics.Raycast(trf.position, trf.forward, out hitInfo, maxDistance, 1073774592);
        hit = raycastHit ? SurfaceType.Terrain : SurfaceType.None;
        distance = raycastHit ? hitInfo.distance : 0f;
        ScaledFX = raycastHit ? fxScale * Mathf.Pow(1f - distance / maxDistance, falloff) : 0f;
        if (raycastHit) UpdateSrfFX(hitInfo);
    }
}

public partial class ModuleEngines : IThrustProvider
{
    public Transform[] thrustTransforms = new Transform[0];
    public float finalThrust, maxThrust = 100f;
    public float exhaustDamageMaxRange = 10f;
    public double exhaustDamageMultiplier = 1d;
    public float GetCurrentThrust() => finalThrust;
    public float GetMaxThrust() => maxThrust;

    /// <summary>Heats the first part each thrust transform's exhaust ray hits, more the closer it is.</summary>
    public void EngineExhaustDamage()
    {
        for (int i = 0; i < thrustTransforms.Length; i++) {
            Transform thrust = thrustTransforms[i];
            if (!Physics.Raycast(thrust.position, thrust.forward, out RaycastHit hit, exhaustDamageMaxRange, 1 | 1 << 19)) continue;
            Part target = hit.collider.GetComponentInParent<Part>();
            if (target == null || target == part) continue;
            target.temperature += exhaustDamageMultiplier * finalThrust / thrustTransforms.Length * (1d - hit.distance / exhaustDamageMaxRange);
        }
    }
}

public partial class ModuleDeployableSolarPanel : PartModule
{
    public Transform secondaryTransform;
    public float raycastOffset = 0.1f, raycastDistance = 100000f;
    public int raycastMask = 1 | 1 << 10 | 1 << 15;

    /// <summary>True when nothing lies between the panel's pivot and the tracked body; otherwise names the blocker.</summary>
    public bool CalculateTrackingLOS(Vector3 trackingDirection, ref string blocker)
    {
        Vector3 origin = secondaryTransform.position + trackingDirection * raycastOffset;
        if (!Physics.Raycast(origin, trackingDirection, out RaycastHit hit, raycastDistance, raycastMask)) {
            blocker = "";
            return true;
        }
        Part blocking = hit.collider.GetComponentInParent<Part>();
        blocker = blocking != null ? blocking.partInfo.title : hit.collider.name;
        return false;
    }
}
