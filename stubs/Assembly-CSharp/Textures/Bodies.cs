// Stand-in for the game's planetary system as the texture residency code reaches it:
// CelestialBody, FlightGlobals, PQS spheres and quads (PQS, PQ, PQSMod), PSystemBody/Manager,
// orbits, MapView, scaled space and time, biome maps and the biome under a vessel (ScienceUtil).
// Bodies are the ones the host builds (Host/StockWorld.cs).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CelestialBody : MonoBehaviour
{
    public CelestialBody referenceBody;
    public PQS pqsController;
    public GameObject scaledBody;
    public CBAttributeMapSO BiomeMap;

    /// <summary>Latitude and longitude (degrees) of a world position over the body.</summary>
    public double GetLatitude(Vector3d position)
    {
        Vector3d direction = (position - (Vector3d)transform.position).normalized;
        return Math.Asin(Math.Max(-1d, Math.Min(1d, direction.y))) * 180d / Math.PI;
    }

    public double GetLongitude(Vector3d position)
    {
        Vector3d direction = (position - (Vector3d)transform.position).normalized;
        return Math.Atan2(direction.z, direction.x) * 180d / Math.PI;
    }
}

public static partial class ScienceUtil
{
    /// <summary>The name of the biome under a latitude and longitude (degrees), from the body's biome map.</summary>
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon)
    {
        if (body == null || body.BiomeMap == null) return string.Empty;
        CBAttributeMapSO.MapAttribute attribute = body.BiomeMap.GetAtt(lat * Math.PI / 180d, lon * Math.PI / 180d);
        return attribute != null ? attribute.name : string.Empty;
    }
}

public partial class Orbit
{
    public CelestialBody referenceBody;
    public Orbit nextPatch;
    public double StartUT;
}

public partial class Vessel
{
    public Orbit orbit;
    public double verticalSpeed;
    public Vector3d GetWorldPos3D() => new Vector3d(transform.position.x, transform.position.y, transform.position.z);
}

public partial class FlightGlobals
{
    public static CelestialBody GetHomeBody() => Bodies.Find(b => b != null && b.bodyName == "Kerbin");
    public static CelestialBody GetBodyByName(string name) => Bodies.Find(b => b != null && b.bodyName == name);
}

public static partial class Planetarium
{
    public static double UniversalTime;
    public static double GetUniversalTime() => UniversalTime;
}

public partial class TimeWarp : MonoBehaviour
{
    public static float CurrentRate { get; set; } = 1f;
}

public partial class MapView : MonoBehaviour
{
    public static bool MapIsEnabled { get; private set; }
    public static void EnterMapView() { MapIsEnabled = true; }
    public static void ExitMapView() { MapIsEnabled = false; GameEvents.OnMapExited.Fire(); }
}

public partial class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance { get; private set; }
    public Camera cam;
    private void Awake() { Instance = this; cam = GetComponent<Camera>(); }
}

public static partial class ScaledSpace
{
    public static double ScaleFactor = 6000d;
    public static float InverseScaleFactor => (float)(1d / ScaleFactor);
}

public partial class ScaledSpaceFader : MonoBehaviour
{
    /// <summary>Angle (degrees) the renderer's bounds take up seen from the camera.</summary>
    public static float GetAngularSize(Transform target, Renderer renderer, Camera camera)
    {
        float distance = Vector3.Distance(target.position, camera.transform.position);
        float radius = renderer.bounds.extents.magnitude;
        return distance <= radius ? 180f : 2f * Mathf.Rad2Deg * (float)Math.Atan(radius / distance);
    }
}

public partial class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public Camera[] cameras = new Camera[0];
    private void Awake() { fetch = this; mainCamera = GetComponent<Camera>(); if (mainCamera != null) cameras = new[] { mainCamera }; }
}

public partial class PSystemBody : MonoBehaviour
{
    public CelestialBody celestialBody;
    public PQS pqsVersion;
}

public partial class PSystemManager : MonoBehaviour
{
    /// <summary>Spawns a body's scaled version from its system template.</summary>
    public void SpawnBody(PSystemBody body)
    {
        if (body != null && body.celestialBody != null && body.celestialBody.scaledBody != null)
            body.celestialBody.scaledBody.SetActive(true);
    }
}

public partial class Orbit { public double EndUT; }

public static partial class GameEvents
{
    public static EventData<GameEvents.HostedFromToAction<Vessel, CelestialBody>> onVesselSOIChanged =
        new EventData<GameEvents.HostedFromToAction<Vessel, CelestialBody>>("onVesselSOIChanged");
}

/// <summary>A body's biome map: each pixel's colour names one attribute (biome).</summary>
public partial class CBAttributeMapSO : MapSO
{
    public partial class MapAttribute
    {
        public string name = "";
        public Color mapColor;
    }
    public MapAttribute[] Attributes = new MapAttribute[0];

    /// <summary>The attribute whose colour is nearest the map's pixel at a latitude and longitude (radians).</summary>
    public MapAttribute GetAtt(double lat, double lon)
    {
        double u = lon / (2d * Math.PI) + 0.5, v = lat / Math.PI + 0.5;
        Color pixel = GetPixelColor(Math.Min((int)(u * Width), Width - 1), Math.Min((int)(v * Height), Height - 1));
        MapAttribute nearest = null;
        float best = float.MaxValue;
        foreach (MapAttribute attribute in Attributes) {
            Color c = attribute.mapColor;
            float distance = (c.r - pixel.r) * (c.r - pixel.r) + (c.g - pixel.g) * (c.g - pixel.g) + (c.b - pixel.b) * (c.b - pixel.b);
            if (distance < best) { best = distance; nearest = attribute; }
        }
        return nearest;
    }
}
