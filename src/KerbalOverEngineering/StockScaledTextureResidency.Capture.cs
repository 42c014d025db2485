using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using Debug = UnityEngine.Debug;

internal sealed partial class StockScaledTextureResidency
{
    /// <summary>
    /// One retirement pass for the body the scene is on. Candidates are the indexed stock textures
    /// that are loaded (the gas giant only while GasCanRetire holds and it can come back), scenery of
    /// other bodies, unused quality and facility variants, and terrain the replacement draws. Every
    /// material slot holding a candidate becomes a Slot, every renderer of such a material is offered
    /// to it as an owner, and textures the database or another sphere also use are rejected. A
    /// candidate that CanRetire has its slots emptied and marked, and its texture released: unloaded
    /// when the engine can load it again, destroyed otherwise (it is then rebuilt from its file).
    /// Yields every 6 ms while collecting and between stages; the caller stops it when CanScan fails.
    /// </summary>
    IEnumerator CaptureAndRetire(CelestialBody body)
    {
        var timer = Stopwatch.StartNew();
        var slice = Stopwatch.StartNew();
        var candidates = new Dictionary<int, Retired>();
        var held = new HashSet<int>(retired.Select(item => item.OriginalId));
        foreach (Texture2D texture in Resources.FindObjectsOfTypeAll<Texture2D>())
        {
            if (texture == null || texture.isReadable || !indexedNames.Contains(texture.name) ||
                held.Contains(texture.GetInstanceID()) || candidates.ContainsKey(texture.GetInstanceID()))
            {
                continue;
            }
            StockScaledTextureDefinition definition = index.FirstOrDefault(entry => entry.Matches(texture));
            // A gas giant comes back only through the replacement's upload or the engine reload.
            if (definition == null || (definition.IsGasGiant && (!GasCanRetire(definition) ||
                (replacement == null && !(bool)PersistentCheck.Invoke(null, new object[] { texture })))))
            {
                continue;
            }
            candidates.Add(texture.GetInstanceID(), new Retired(definition, texture));
        }
        yield return null;
        Dictionary<Renderer, HashSet<string>> scenery = null;
        Dictionary<Material, HashSet<string>> sceneryVariants = null;
        Dictionary<Material, HashSet<Renderer>> unusedFacilities = null;
        HashSet<Material> external = null;
        if (sceneryEnabled)
        {
            scenery = new Dictionary<Renderer, HashSet<string>>();
            foreach (int step in StockSceneryRenderers.Populate(scenery, facilitiesEnabled,
                detachedCities, facilitiesEnabled && facilityEffects, waterEffectPrefab))
            {
                if (slice.Elapsed.TotalMilliseconds >= 6d)
                {
                    yield return null;
                    slice.Restart();
                }
            }
            if (facilityMasks)
            {
                sceneryVariants = FindSceneryVariants(scenery, out external);
            }
            IEnumerator adding = AddScenery(candidates, scenery, sceneryVariants, body.bodyName);
            while (adding.MoveNext())
            {
                yield return adding.Current;
            }
        }
        if (qualityVariants)
        {
            AddVariantAssets(candidates, FindUnusedQualityMaterials(), false);
        }
        if (facilityVariants)
        {
            unusedFacilities = FindUnusedFacilityMaterials();
            AddVariantAssets(candidates, unusedFacilities.Keys, true);
        }
        if (replacedTerrain)
        {
            AddTerrainAssets(candidates, FindReplacedTerrainMaterials(body));
        }
        yield return null;
        // Materials the replacement draws with keep their textures, as do scenery materials that a
        // quality swap outside the known scenery also shows.
        HashSet<Material> protectedMaterials = GetParallaxMaterials();
        var slotsByMaterial = new Dictionary<Material, List<Slot>>();
        var properties = new List<int>();
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (material == null)
            {
                continue;
            }
            material.GetTexturePropertyNameIDs(properties);
            foreach (int property in properties)
            {
                Texture texture = material.GetTexture(property);
                Retired item;
                if (texture == null || !candidates.TryGetValue(texture.GetInstanceID(), out item))
                {
                    continue;
                }
                if (protectedMaterials.Contains(material) ||
                    (item.SceneryRoles != null && external != null && external.Contains(material)))
                {
                    item.External = true;
                    continue;
                }
                var slot = new Slot(item, material, property);
                slot.StockGasTemplate = item.GasGiant && item.Definition.Bindings.Any(ReplacedByParallax);
                slot.StockSceneryTemplate = item.SceneryRoles != null && sceneryVariants != null &&
                    sceneryVariants.ContainsKey(material);
                item.Slots.Add(slot);
                List<Slot> slots;
                if (!slotsByMaterial.TryGetValue(material, out slots))
                {
                    slots = new List<Slot>();
                    slotsByMaterial.Add(material, slots);
                }
                slots.Add(slot);
            }
        }
        var materials = new List<Material>();
        foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            if (renderer == null)
            {
                continue;
            }
            renderer.GetSharedMaterials(materials);
            for (int materialIndex = 0; materialIndex < materials.Count; materialIndex++)
            {
                List<Slot> slots;
                if (materials[materialIndex] != null &&
                    slotsByMaterial.TryGetValue(materials[materialIndex], out slots))
                {
                    foreach (Slot slot in slots)
                    {
                        slot.AddOwner(renderer, materialIndex, scenery, unusedFacilities);
                    }
                }
            }
        }
        RejectExternalOwners(candidates, slotsByMaterial);
        yield return null;
        if (!CanScan(body))
        {
            yield break;
        }
        int count = 0;
        long bytes = 0;
        foreach (Retired item in candidates.Values)
        {
            if (!item.CanRetire())
            {
                continue;
            }
            Texture original = item.Original;
            item.Persistent = (bool)PersistentCheck.Invoke(null, new object[] { original });
            item.WaterEffect = item.SceneryRoles != null && item.SceneryRoles.Any(role =>
                role.StartsWith("water:", StringComparison.Ordinal));
            foreach (Slot slot in item.Slots)
            {
                // The mark follows the write, since every SetTexture clears the slot's owner.
                slot.Material.SetTexture(slot.Property, null);
                StockTextureSlotOwnership.Mark(slot.Material, slot.Property, item);
            }
            bytes += Profiler.GetRuntimeMemorySizeLong(original);
            item.Original = null;
            if (item.Persistent)
            {
                Resources.UnloadAsset(original);
            }
            else
            {
                UnityEngine.Object.Destroy(original);
            }
            retired.Add(item);
            if (item.WaterEffect)
            {
                ++retiredWaterTextures;
            }
            ++count;
        }
        if (count != 0)
        {
            ownerGraphDirty = true;
        }
        Debug.Log(Log + body.bodyName + " retired=" + count + " candidates=" + candidates.Count +
            " bytes=" + bytes + " scanMs=" + timer.Elapsed.TotalMilliseconds.ToString("F1"));
    }
}
