// Stand-in for the game's surface scenery: PQSCity/PQSCity2 LOD objects, ROCs, space center
// facilities with upgrade levels, destructible buildings and their effect prefabs, water effects,
// graphics-quality material swaps (MaterialBasedOnGraphicsSetting) and prefabs by name (AssetBase).
using System.Collections.Generic;
using UnityEngine;
using Upgradeables;

public partial class PQSCity : PQSMod
{
    public partial class LODRange
    {
        public GameObject[] renderers = new GameObject[0];
        public GameObject[] objects = new GameObject[0];
        public void SetActive(bool active)
        {
            foreach (GameObject o in renderers) if (o != null) o.SetActive(active);
            foreach (GameObject o in objects) if (o != null) o.SetActive(active);
        }
    }
    public LODRange[] lod = new LODRange[0];
    public CelestialBody celestialBody;
}

public partial class PQSCity2 : PQSMod
{
    public partial class LodObject
    {
        public GameObject[] objects = new GameObject[0];
        public void SetActive(bool active) { foreach (GameObject o in objects) if (o != null) o.SetActive(active); }
    }
    public LodObject[] objects = new LodObject[0];
    public CelestialBody celestialBody;
}

public partial class PQSROCControl : PQSMod
{
    public string currentCBName = "";
    public void OnSphereStarted() { if (sphere != null) currentCBName = sphere.name; }
}

public partial class RocCBDefinition { public string name = ""; }

public partial class ROCDefinition
{
    public string type = "", prefabName = "";
    public List<RocCBDefinition> myCelestialBodies = new List<RocCBDefinition>();
}

public partial class ROC : MonoBehaviour { public List<RocCBDefinition> myCelestialBodies = new List<RocCBDefinition>(); }

public partial class ROCManager : MonoBehaviour
{
    public static ROCManager Instance { get; private set; }
    public Dictionary<string, GameObject> RocTypeObjects = new Dictionary<string, GameObject>();
    public List<ROCDefinition> rocDefinitions = new List<ROCDefinition>();
    private void Awake() { Instance = this; }
}

public partial class PSystemSetup : MonoBehaviour
{
    public partial class SpaceCenterFacility
    {
        public CelestialBody hostBody;
        public Transform facilityTransform;
    }
    public static PSystemSetup Instance { get; private set; }
    public SpaceCenterFacility[] SpaceCenterFacilities = new SpaceCenterFacility[0];
    private void Awake() { Instance = this; }
}

namespace Upgradeables
{
    public partial class UpgradeableObject : MonoBehaviour
    {
        public partial class UpgradeLevel
        {
            public GameObject facilityPrefab;
            public GameObject facilityInstance;
            /// <summary>Spawns this level's prefab under the facility.</summary>
            public void Spawn(Transform parent)
            {
                facilityInstance = (GameObject)Object.Instantiate(facilityPrefab);
                facilityInstance.transform.SetParent(parent, false);
                facilityInstance.SetActive(true);
            }
        }
        public UpgradeLevel[] UpgradeLevels = new UpgradeLevel[0];
        public int FacilityLevel;
    }

    public partial class UpgradeableFacility : UpgradeableObject { }
}

public partial class VFXSequencer : MonoBehaviour { }

public partial class DestructibleBuilding : MonoBehaviour
{
    public partial class CollapsibleObject { public VFXSequencer SecondaryFXPrefab; }
    public VFXSequencer DemolitionFXPrefab, RepairFXPrefab;
    public CollapsibleObject[] CollapsibleObjects = new CollapsibleObject[0];
    public void spawnVFX(VFXSequencer prefab, Transform at)
    {
        if (prefab == null) return;
        var effect = (GameObject)Object.Instantiate(prefab.gameObject);
        effect.transform.SetParent(at, false);
    }
}

public partial class ModuleSurfaceFX : PartModule
{
    public GameObject GetSurfaceFX(string name, GameObject prefab)
    {
        var effect = (GameObject)Object.Instantiate(prefab);
        effect.name = name;
        return effect;
    }
}

public static partial class AssetBase
{
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    public static GameObject GetPrefab(string name) => Prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public partial class GasGiantMaterialControls : MonoBehaviour { }

public partial class MaterialBasedOnGraphicsSetting : MonoBehaviour
{
    public partial class MaterialSwapInformation
    {
        public int materialToBeSwappedIndex;
        public Material lowQualityMaterial, mediumQualityMaterial, highQualityMaterial, ultraQualityMaterial;
    }
    public List<MaterialSwapInformation> materialSwaps = new List<MaterialSwapInformation>();

    private void Start() => ApplyMaterials();

    /// <summary>Puts each swap's material for the current terrain quality into its slot.</summary>
    public void ApplyMaterials()
    {
        var renderer = GetComponent<MeshRenderer>();
        Material[] slots = renderer.materials;
        int quality = GameSettings.TERRAIN_SHADER_QUALITY;
        foreach (MaterialSwapInformation swap in materialSwaps) {
            Material pick = quality >= 3 && swap.ultraQualityMaterial != null ? swap.ultraQualityMaterial :
                quality >= 2 && swap.highQualityMaterial != null ? swap.highQualityMaterial :
                quality >= 1 && swap.mediumQualityMaterial != null ? swap.mediumQualityMaterial : swap.lowQualityMaterial;
            if (pick != null && swap.materialToBeSwappedIndex < slots.Length) slots[swap.materialToBeSwappedIndex] = pick;
        }
        renderer.sharedMaterials = slots;
    }
}

public partial class GameSettings
{
    /// <summary>
    /// In this stub the terrain shader quality starts at 3, so ApplyMaterials picks each swap's
    /// ultra material whenever one is set. The game instead loads TERRAIN_SHADER_QUALITY from the
    /// player's graphics settings.
    /// </summary>
    public static int TERRAIN_SHADER_QUALITY = 3;
}
