/*
 * A Kerbal Space Program addon that runs only on the Windows player with Direct3D 11 and game
 * version 1.12.5. It waits until celestial bodies exist and then installs Harmony patch groups.
 * The slot-ownership group must succeed; the scaled, part and font groups are each optional.
 * Ownership records which object last assigned a texture to a material property, and any later
 * Material.SetTexture call on that slot erases the record. Scene switches and per-frame updates
 * are forwarded to the installed groups, and destroying the addon disposes them and removes every
 * patch group it kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Rendering = UnityEngine.Rendering;
using Experimental = UnityEngine.Experimental.Rendering;
using Normalise = System.Func<string, int, int, int, int, long, int, UnityEngine.Experimental.Rendering.GraphicsFormat, string, RalnotraTextureUpload>;

/// <summary>
/// Returns "1" for each listed key and null for any other key, so only the listed switches read as
/// set.
/// </summary>
internal static class RalnotraStockTextureSettings
{
    internal static string Get(string key)
    {
        switch (key)
        {
            case "QUAMEVIK_STOCK_SCALED_NATIVE_PROBE":
            case "QUAMEVIK_STOCK_SCENERY_EVICTION":
            case "QUAMEVIK_STOCK_FACILITY_EVICTION":
            case "QUAMEVIK_STOCK_FACILITY_MASKS":
            case "QUAMEVIK_STOCK_LANDMARK_EVICTION":
            case "QUAMEVIK_STOCK_FACILITY_EFFECTS":
            case "QUAMEVIK_STOCK_SLICED_SCENERY":
            case "QUAMEVIK_STOCK_WATER_EFFECTS":
            case "QUAMEVIK_STOCK_PART_VARIANT_EVICTION":
                return "1";
            default:
                return null;
        }
    }
}

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class RalnotraStockTextureStartup : MonoBehaviour
{
    /// <summary>
    /// Each group's Harmony id is this prefix plus "." and the group name, so
    /// UnpatchAll(harmony.Id) removes only that group's patches.
    /// </summary>
    const string Owner = "ralnotra.stock.texture-residency";
    readonly List<Harmony> hooks = new List<Harmony>();
    StockScaledTextureResidency residency;
    StockDormantPartTextures parts;
    StockFallbackAtlasResidency fonts;
    bool quitting;

    /// <summary>
    /// On success the instance is kept for OnDestroy. If the install throws, any patches it already
    /// applied are removed and the error is logged, and a field assigned inside the lambda stays
    /// null because the constructor never returned.
    /// </summary>
    bool Install(string name, Action<Harmony> install)
    {
        var harmony = new Harmony(Owner + "." + name);
        try
        {
            install(harmony);
            hooks.Add(harmony);
            return true;
        }
        catch (Exception error)
        {
            harmony.UnpatchAll(harmony.Id);
            Debug.LogError("[RALNOTRA Stock Texture Residency] " + name + ": " + error);
            return false;
        }
    }

    IEnumerator Start()
    {
        // On any other platform, graphics API or version, the coroutine ends without patching or
        // subscribing.
        if (Application.platform != RuntimePlatform.WindowsPlayer ||
            SystemInfo.graphicsDeviceType != Rendering.GraphicsDeviceType.Direct3D11 ||
            Versioning.version_major != 1 || Versioning.version_minor != 12 || Versioning.Revision != 5)
            yield break;
        // Polls once per frame until the body list is non-empty.
        while (FlightGlobals.Bodies == null || FlightGlobals.Bodies.Count == 0)
            yield return null;
        string directory = Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
            "KerbalOverEngineering", "PluginData", "Parallax");
        // Nothing else installs without ownership tracking. A failure in a later group does not
        // stop the groups after it.
        if (!Install("ownership", StockTextureSlotOwnership.Install))
            yield break;
        if (Install("scaled", harmony => residency = new StockScaledTextureResidency(
            this, harmony, Path.Combine(directory, "stock-textures.tsv"))))
            Debug.Log("[RALNOTRA Stock Texture Residency] Independent stock path active");
        if (Install("parts", harmony => parts = new StockDormantPartTextures(this, harmony)))
            Debug.Log("[RALNOTRA Stock Texture Residency] Independent part textures active");
        if (Install("fonts", harmony => fonts = new StockFallbackAtlasResidency(this, harmony)))
            Debug.Log("[RALNOTRA Stock Texture Residency] Independent fallback atlases active");
        GameEvents.onGameSceneLoadRequested.Add(SceneSwitch);
        DontDestroyOnLoad(gameObject);
    }

    void SceneSwitch(GameScenes destination)
    {
        if (residency != null) residency.SceneSwitch(destination);
        if (parts != null) parts.SceneSwitch(destination);
    }

    /// <summary>
    /// Passed to the part and font Dispose calls so they can distinguish application exit from
    /// ordinary destruction.
    /// </summary>
    void OnApplicationQuit() { quitting = true; }

    void Update()
    {
        // Per-frame work, including the far-build budget, runs only when the scaled group
        // installed.
        if (residency == null) return;
        residency.Update();
        StockPqsFarBuildBudget.RunAhead();
    }

    void OnDestroy()
    {
        // The listener is removed and the groups are disposed before their patches are removed.
        GameEvents.onGameSceneLoadRequested.Remove(SceneSwitch);
        if (residency != null) residency.Dispose();
        if (parts != null) parts.Dispose(quitting);
        if (fonts != null) fonts.Dispose(quitting);
        foreach (var harmony in hooks) harmony.UnpatchAll(harmony.Id);
    }
}

static class StockTextureSlotOwnership
{
    /// <summary>
    /// Weak keys let materials be collected; each value maps a shader property id to its owning
    /// object.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Material,
        Dictionary<int, object>> slots = new
        System.Runtime.CompilerServices.ConditionalWeakTable<Material, Dictionary<int, object>>();

    internal static void Install(Harmony harmony)
    {
        // Patches four overloads: int or string property, each taking either a Texture or a
        // RenderTexture with a sub-element.
        foreach (Type first in new[] { typeof(int), typeof(string) })
        {
            PatchSetter(harmony, first, new[] { first, typeof(Texture) });
            PatchSetter(harmony, first, new[] { first, typeof(RenderTexture), typeof(Rendering.RenderTextureSubElement) });
        }
    }

    static void PatchSetter(Harmony harmony, Type property, Type[] parameters)
    {
        var original = AccessTools.DeclaredMethod(typeof(Material), "SetTexture", parameters);
        // A missing overload or one without a managed body throws, which makes the ownership
        // install fail and stops the startup.
        if (original == null || original.GetMethodBody() == null)
            throw new MissingMethodException("Material.SetTexture managed overloads");
        harmony.Patch(original,
            prefix: new HarmonyMethod(typeof(StockTextureSlotOwnership),
                property == typeof(int) ? "BeforeNumeric" : "BeforeNamed"));
    }

    internal static void Mark(Material material, int property, object owner)
    {
        // Overwrites any previous owner of the slot.
        slots.GetOrCreateValue(material)[property] = owner;
    }

    internal static bool Owns(Material material, int property, object owner)
    {
        Dictionary<int, object> current;
        object value;
        // Owner identity is compared by reference, not by equality.
        return material != null && slots.TryGetValue(material, out current) &&
            current.TryGetValue(property, out value) && ReferenceEquals(value, owner);
    }

    internal static void Forget(Material material, int property, object owner)
    {
        // Clears the record only for the matching owner, reusing the prefix logic without setting
        // a texture.
        if (Owns(material, property, owner)) BeforeNumeric(material, property);
    }

    /// <summary>
    /// Prefix on numeric SetTexture: any assignment drops that slot's ownership first. For example,
    /// with marks on ids 5 and 9, SetTexture(5, t) leaves only 9, and a later SetTexture(9, t)
    /// removes the material's entry entirely.
    /// </summary>
    static void BeforeNumeric(Material __instance, int __0)
    {
        Dictionary<int, object> current;
        if (slots.TryGetValue(__instance, out current))
        {
            current.Remove(__0);
            if (current.Count == 0) slots.Remove(__instance);
        }
    }

    static void BeforeNamed(Material __instance, string __0)
    {
        Dictionary<int, object> current;
        // The name is mapped to its id, and a null name is ignored. The table entry is removed
        // only when this call emptied it.
        if (__0 != null && slots.TryGetValue(__instance, out current) && current.Remove(Shader.PropertyToID(__0)) && current.Count == 0) slots.Remove(__instance);
    }
}

public sealed class RalnotraTextureReplacement
{
    /// <summary>
    /// The single registered integration, set by Register and never cleared.
    /// </summary>
    internal static RalnotraTextureReplacement Current { get; private set; }
    public readonly System.Reflection.MethodInfo QuadBuilt;
    public readonly Func<PQS, PQSMod> TerrainOwner;
    public readonly Predicate<string> ReplacesScaledSlot;
    public readonly Func<HashSet<Material>> ProtectedMaterials;
    public readonly Func<string> GasRgba;
    public readonly Func<bool> InitialSpaceCenterReady;
    public readonly Normalise RequestGas;
    public readonly Action<CelestialBody> CueTerrain;

    public RalnotraTextureReplacement(System.Reflection.MethodInfo quadBuilt,
        Func<PQS, PQSMod> terrainOwner, Predicate<string> replacesScaledSlot,
        Func<HashSet<Material>> protectedMaterials, Func<string> gasRgba,
        Func<bool> initialSpaceCenterReady, Normalise requestGas, Action<CelestialBody> cueTerrain)
    {
        // Only quadBuilt is checked; the other callbacks may be null.
        if (quadBuilt == null) throw new ArgumentNullException("quadBuilt");
        QuadBuilt = quadBuilt; TerrainOwner = terrainOwner;
        ReplacesScaledSlot = replacesScaledSlot; ProtectedMaterials = protectedMaterials; GasRgba = gasRgba;
        InitialSpaceCenterReady = initialSpaceCenterReady; RequestGas = requestGas;
        CueTerrain = cueTerrain;
    }

    public void Register()
    {
        // Registering the same instance again is allowed; a different instance throws.
        if (Current != null && !ReferenceEquals(Current, this))
            throw new InvalidOperationException("A stock texture replacement integration is already registered");
        Current = this;
    }
}

/// <summary>
/// Returned by the Normalise-typed RequestGas callback: Complete reports readiness, GetTexture
/// yields the result and Format gives its graphics format.
/// </summary>
public sealed class RalnotraTextureUpload
{
    public readonly Func<bool> Complete;
    public readonly Func<Texture2D> GetTexture;
    public readonly Experimental.GraphicsFormat Format;

    public RalnotraTextureUpload(Func<bool> complete, Func<Texture2D> getTexture,
        Experimental.GraphicsFormat format)
    {
        Complete = complete;
        GetTexture = getTexture;
        Format = format;
    }
}
