/*
 * Audits what happens to stock scaled-body textures after Parallax swaps in its own scaled
 * materials. A Harmony prefix on ScaledManager.Start records, in flight only, each affected body's
 * stock material and its large textures. The list reaches the postfix through Harmony's __state,
 * and the postfix starts a coroutine. Five real seconds later, the coroutine cross-references all
 * loaded materials, renderers, PQS materials, database entries and textures. It logs one line per
 * recorded texture, but only for bodies whose renderer now has the Parallax material and no longer
 * the stock one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Parallax;
using Parallax.Scaled_System;
using UnityEngine;

static class ParallaxStockTextureAudit {
    /// <summary>
    /// Materials and textures are held as instance IDs and names, not object references, and are
    /// matched against live objects by ID later.
    /// </summary>
    sealed class Replacement {
        internal readonly string Body;
        internal readonly int Stock;
        internal readonly int Parallax;
        internal readonly List<TextureSlot> Textures = new List<TextureSlot>();
        internal Replacement(string body, int stock, int parallax) { Body = body; Stock = stock; Parallax = parallax; }
    }

    sealed class TextureSlot {
        internal readonly string Property;
        internal readonly string Name;
        internal readonly int Id;
        /// <summary>
        /// The name is captured now so a later lookup can confirm the same ID still holds the same
        /// texture.
        /// </summary>
        internal TextureSlot(string property, Texture texture) {
            Property = property; Name = texture.name; Id = texture.GetInstanceID();
        }
    }

    struct MaterialSlot {
        internal readonly int Id;
        internal readonly string Name;
        internal MaterialSlot(int id, string name) { Id = id; Name = name; }
    }

    /// <summary>
    /// Harmony finds BeforeReplace and AfterReplace by name and passes the prefix's __state to the
    /// postfix of the same Start call.
    /// </summary>
    internal static void Install(Harmony harmony) {
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(ScaledManager), "Start"),
            new HarmonyMethod(typeof(ParallaxStockTextureAudit), "BeforeReplace"),
            new HarmonyMethod(typeof(ParallaxStockTextureAudit), "AfterReplace"));
    }

    /// <summary>
    /// Outside flight __state stays null, so the postfix does nothing. A body is skipped when it,
    /// its scaled body, renderer or materials are missing, or when its stock material already is
    /// the Parallax material. Only Texture2D properties at least 512 pixels wide are kept, so a
    /// 256x256 map is ignored, and bodies left with none are dropped.
    /// </summary>
    static void BeforeReplace(ScaledManager __instance, out List<Replacement> __state) {
        __state = null;
        if (!HighLogic.LoadedSceneIsFlight) return;
        __state = new List<Replacement>();
        foreach (var parallaxBody in ConfigLoader.parallaxScaledBodies.Values) {
            CelestialBody body = FlightGlobals.GetBodyByName(parallaxBody.planetName);
            if (body == null || body.scaledBody == null) continue;
            MeshRenderer renderer = body.scaledBody.GetComponent<MeshRenderer>();
            if (renderer == null) continue;
            Material[] materials = renderer.sharedMaterials;
            if (materials.Length == 0) continue;
            Material stock = materials[__instance.GetScaledMaterialIndex(materials)];
            if (stock == null || parallaxBody.scaledMaterial == null || stock == parallaxBody.scaledMaterial) continue;
            Replacement replacement = new Replacement(body.bodyName, stock.GetInstanceID(), parallaxBody.scaledMaterial.GetInstanceID());
            foreach (string property in stock.GetTexturePropertyNames()) {
                Texture2D texture = stock.GetTexture(property) as Texture2D;
                if (texture != null && texture.width >= 512) replacement.Textures.Add(new TextureSlot(property, texture));
            }
            if (replacement.Textures.Count != 0) __state.Add(replacement);
        }
    }

    static void AfterReplace(ScaledManager __instance, List<Replacement> __state) {
        if (__state != null && __state.Count != 0) __instance.StartCoroutine(Inspect(__state));
    }

    static IEnumerator Inspect(List<Replacement> replacements) {
        // A real-time wait is unaffected by time warp or pause; the scene is checked again because
        // flight may have been left during the wait.
        yield return new WaitForSecondsRealtime(5f);
        if (!HighLogic.LoadedSceneIsFlight) yield break;

        HashSet<int> textures = new HashSet<int>();
        foreach (var replacement in replacements) foreach (var slot in replacement.Textures) textures.Add(slot.Id);
        Dictionary<int, List<MaterialSlot>> slotsByTexture = new Dictionary<int, List<MaterialSlot>>();
        Dictionary<int, HashSet<string>> attached = new Dictionary<int, HashSet<string>>();
        HashSet<int> terrain = new HashSet<int>();
        HashSet<int> referencingMaterials = new HashSet<int>();
        // This closure reads attached and terrain, which are filled by the loops below before it
        // is first called in the final loop.
        var describeOwner = new System.Func<MaterialSlot, string>(owner => {
            HashSet<string> names;
            attached.TryGetValue(owner.Id, out names);
            return owner.Name + (names == null ? "" : "(" + string.Join(",", names) + ")") + (terrain.Contains(owner.Id) ? "(PQS)" : "");
        });

        // Scans every loaded material, attached or not. A material that uses a tracked texture in
        // two properties gets two MaterialSlot entries.
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>()) {
            if (material == null || material.shader == null) continue;
            int id = material.GetInstanceID();
            foreach (string property in material.GetTexturePropertyNames()) {
                Texture texture = material.GetTexture(property);
                if (texture == null || !textures.Contains(texture.GetInstanceID())) continue;
                int textureId = texture.GetInstanceID();
                List<MaterialSlot> slots;
                if (!slotsByTexture.TryGetValue(textureId, out slots)) {
                    slots = new List<MaterialSlot>();
                    slotsByTexture.Add(textureId, slots);
                }
                slots.Add(new MaterialSlot(id, material.name + "." + property + "#" + id));
                referencingMaterials.Add(id);
            }
        }

        // Each owner label is scene name (or "asset:" when the object has no valid scene), root
        // name and enabled/inactive, e.g. "scene:Root:enabled"; the set removes repeats.
        foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>()) {
            foreach (Material material in renderer.sharedMaterials) {
                if (material == null || !referencingMaterials.Contains(material.GetInstanceID())) continue;
                int materialId = material.GetInstanceID();
                HashSet<string> owners;
                if (!attached.TryGetValue(materialId, out owners)) {
                    owners = new HashSet<string>();
                    attached.Add(materialId, owners);
                }
                GameObject gameObject = renderer.gameObject;
                GameObject root = gameObject.transform.root.gameObject;
                UnityEngine.SceneManagement.Scene scene = gameObject.scene;
                owners.Add((scene.IsValid() ? scene.name + ":" : "asset:") + root.name + (gameObject.activeInHierarchy && renderer.enabled ? ":enabled" : ":inactive"));
            }
        }

        // Marks the six PQS surface material slots of every body so describeOwner can tag them
        // "(PQS)".
        foreach (CelestialBody body in FlightGlobals.Bodies) {
            PQS pqs = body.pqsController;
            if (pqs == null) continue;
            Material[] materials = new Material[] { pqs.surfaceMaterial, pqs.fallbackMaterial, pqs.lowQualitySurfaceMaterial, pqs.mediumQualitySurfaceMaterial, pqs.highQualitySurfaceMaterial, pqs.ultraQualitySurfaceMaterial };
            for (int i = 0; i < materials.Length; i++) {
                Material material = materials[i];
                if (material != null) terrain.Add(material.GetInstanceID());
            }
        }
        Dictionary<int, string> databasePaths = new Dictionary<int, string>();
        // Plain assignment means a texture listed twice keeps the last database name.
        foreach (GameDatabase.TextureInfo textureInfo in GameDatabase.Instance.databaseTexture) {
            if (textureInfo != null && textureInfo.texture != null && textures.Contains(textureInfo.texture.GetInstanceID()))
                databasePaths[textureInfo.texture.GetInstanceID()] = textureInfo.name;
        }
        Dictionary<int, Texture2D> liveTextures = new Dictionary<int, Texture2D>();
        foreach (Texture2D texture in Resources.FindObjectsOfTypeAll<Texture2D>()) {
            if (texture != null && textures.Contains(texture.GetInstanceID())) liveTextures.Add(texture.GetInstanceID(), texture);
        }

        // A texture counts as resident only when its ID is still loaded under the recorded name;
        // otherwise the format, size and readable fields log as blank, 0 or false.
        foreach (var replacement in replacements) {
            CelestialBody body = FlightGlobals.GetBodyByName(replacement.Body);
            if (body == null || body.scaledBody == null) continue;
            MeshRenderer renderer = body.scaledBody.GetComponent<MeshRenderer>();
            if (renderer == null || !IsReplacementInstalled(renderer, replacement)) continue;
            foreach (var slot in replacement.Textures) {
                bool alive = liveTextures.TryGetValue(slot.Id, out Texture2D live) && live.name == slot.Name;
                List<MaterialSlot> slots;
                slotsByTexture.TryGetValue(slot.Id, out slots);
                string databasePath;
                databasePaths.TryGetValue(slot.Id, out databasePath);
                Debug.Log("[QUAMEVIK Stock Texture Audit] " + replacement.Body + " " + slot.Property + " " + slot.Name + " #" + slot.Id
                    + " resident=" + alive + " format=" + (alive ? live.format.ToString() : "") + " dimensions=" + (alive ? live.width + "x" + live.height : "")
                    + " mips=" + (alive ? live.mipmapCount : 0) + " runtimeBytes=" + (alive ? UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(live) : 0)
                    + " readable=" + (alive && live.isReadable) + " databasePath=" + (databasePath ?? "")
                    + " materialRefs=" + (slots == null ? "" : string.Join("|", slots.Select(describeOwner).ToArray())));
            }
        }
    }

    /// <summary>
    /// Returns false as soon as the stock material appears in any slot, and true only if the
    /// Parallax material is present; e.g. [stock, parallax] gives false, [parallax] true, and no
    /// materials false.
    /// </summary>
    static bool IsReplacementInstalled(Renderer renderer, Replacement replacement) {
        bool parallax = false;
        foreach (Material material in renderer.sharedMaterials) {
            if (material == null) continue;
            if (material.GetInstanceID() == replacement.Stock) return false;
            parallax |= material.GetInstanceID() == replacement.Parallax;
        }
        return parallax;
    }
}
