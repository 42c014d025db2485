// Stand-in for the game's part database as the texture code reaches it: AvailablePart prefabs
// (PartLoader), part variants, saved vessels (ProtoVessel/ProtoPartSnapshot, FlightState), the
// model and texture lookups of GameDatabase, the DDS loader, and the two prefab clone sites
// (ShipConstruct.LoadShip in Dlc/CraftLoading.cs, CraftThumbnail.TakePartSnapshot) with one `ldfld partPrefab|iconPrefab;
// call Instantiate<T>` each, as the game compiles them.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class AvailablePart
{
    /// <summary>
    /// Gives the texture code parts, saved vessels, models and textures to work on: parts are found
    /// by name in a list, models by name in the database list and cloned active, saved parts and
    /// part icons are cloned from their prefabs, and DDS files are read past a 128-byte header (148
    /// with a DX10 extension) into compressed, non-readable textures. The icon snapshot destroys
    /// its clone at once and returns a blank square texture of the asked resolution.
    /// </summary>
    public GameObject iconPrefab;
}

public static partial class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.Find(p => p.name == name);
}

public partial class ModulePartVariants : PartModule
{
    public List<PartVariant> variantList = new List<PartVariant>();
    /// <summary>Puts the variant's materials on the part's renderers, slot by slot.</summary>
    public static void ApplyVariant(Part part, Transform root, PartVariant variant, Material[] materials, bool skipShader, int index)
    {
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            renderer.sharedMaterials = variant.Materials.ToArray();
    }
}

public partial class ModuleCargoPart : PartModule { }

public partial class Part
{
    public ModulePartVariants variants;
}

public partial class ProtoPartSnapshot
{
    public Part partPrefab;
    /// <summary>Builds the saved part from its prefab.</summary>
    public Part Load(Vessel vessel, bool loadAsRootPart)
    {
        partRef = UnityEngine.Object.Instantiate(partPrefab);
        partRef.vessel = vessel;
        vessel.parts.Add(partRef);
        return partRef;
    }
}

public partial class FlightState { public List<ProtoVessel> protoVessels = new List<ProtoVessel>(); }

public partial class Game { public FlightState flightState = new FlightState(); }

public partial class HighLogic { public static Game CurrentGame { get; set; } }

public partial class ConfigNode { }

public partial class StoredPart { }

public static partial class CraftThumbnail
{
    public static Texture2D TakePartSnapshot(string partName, StoredPart storedPart, Part part, int variant, string path,
        out string fullFileName, float focalLength, float distance, float pitch, float heading, float fov, int resolution)
    {
        AvailablePart available = PartLoader.getPartInfoByName(partName);
        GameObject icon = UnityEngine.Object.Instantiate<GameObject>(available.iconPrefab);
        fullFileName = Path.Combine(path ?? "", partName + "_icon" + variant + ".png");
        UnityEngine.Object.Destroy(icon);
        return new Texture2D(resolution, resolution);
    }
}

public partial class GameDatabase
{
    public List<GameObject> databaseModel = new List<GameObject>();
    public GameObject GetModelPrefab(string url) => databaseModel.Find(m => m.name == url);
    public GameObject GetModel(string url)
    {
        GameObject prefab = GetModelPrefab(url);
        if (prefab == null) return null;
        var model = (GameObject)UnityEngine.Object.Instantiate(prefab);
        model.SetActive(true);
        return model;
    }
    public GameObject GetModelPrefabIn(string url) =>
        databaseModel.Find(m => m.name.StartsWith(url + "/", StringComparison.Ordinal) && m.name.LastIndexOf('/') == url.Length);
    public GameObject GetModelIn(string url)
    {
        GameObject prefab = GetModelPrefabIn(url);
        return prefab == null ? null : GetModel(prefab.name);
    }

    /// <summary>Converts a bitmap (x in red, y in green) into Unity's normal-map layout (x in alpha, y in green).</summary>
    public static Texture2D BitmapToUnityNormalMap(Texture2D tex)
    {
        var normal = new Texture2D(tex.width, tex.height, TextureFormat.ARGB32, false);
        Color32[] pixels = tex.GetPixels32();
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(pixels[i].g, pixels[i].g, pixels[i].g, pixels[i].r);
        normal.SetPixels32(pixels);
        normal.Apply(false, false);
        normal.name = tex.name;
        return normal;
    }
}

/// <summary>Reads a DDS file (DXT1/DXT5/BC4/BC7 with its mip chain) into a non-readable texture.</summary>
public partial class DatabaseLoaderTexture_DDS
{
    public Texture2D Read(string path)
    {
        byte[] file = File.ReadAllBytes(path);
        if (file.Length < 128 || BitConverter.ToUInt32(file, 0) != 0x20534444) throw new InvalidDataException("Not a DDS file: " + path);
        int height = BitConverter.ToInt32(file, 12), width = BitConverter.ToInt32(file, 16);
        int mips = Math.Max(1, BitConverter.ToInt32(file, 28));
        string fourCC = System.Text.Encoding.ASCII.GetString(file, 84, 4);
        int data = 128;
        TextureFormat format;
        switch (fourCC) {
        case "DXT1": format = TextureFormat.DXT1; break;
        case "DXT5": format = TextureFormat.DXT5; break;
        case "ATI1": case "BC4U": format = TextureFormat.BC4; break;
        case "DX10":
            data = 148;
            int dxgi = BitConverter.ToInt32(file, 128);
            format = dxgi == 98 || dxgi == 99 ? TextureFormat.BC7 : dxgi == 80 ? TextureFormat.BC4 : throw new InvalidDataException("DXGI format " + dxgi);
            break;
        default: throw new InvalidDataException("DDS format " + fourCC);
        }
        var texture = new Texture2D(width, height, format, mips, false);
        var bytes = new byte[file.Length - data];
        Array.Copy(file, data, bytes, 0, bytes.Length);
        texture.LoadRawTextureData(bytes);
        texture.Apply(false, true);
        texture.name = Path.GetFileNameWithoutExtension(path);
        return texture;
    }
}
