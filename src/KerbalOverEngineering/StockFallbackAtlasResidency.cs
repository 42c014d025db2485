/*
 * Keeps large TextMesh Pro fallback font atlases out of memory while nothing on screen needs them,
 * and brings each one back on demand. The constructor installs Harmony hooks and starts a
 * coroutine. The static current field is how those static hooks reach the live instance, so they
 * do nothing once it is cleared. The coroutine fills the dormant dictionary, prunes atlases that
 * are shared, then detaches and unloads the rest. Glyph searches, font assignment, font loading
 * and Dispose all lead to Restore, which reloads an atlas by its stored instance ID and removes
 * its entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

/* [QUAMEVIK perf] TextMesh Pro fallback font atlases that no foreground text uses
 * are unloaded once flight is ready. Only persistent Alpha8 SDF atlases of at
 * least 2048 without mipmaps, whose material main texture is that atlas,
 * qualify. Atlases shared with another font asset or referenced by any other
 * material slot (parallax materials excluded) stay resident.
 *
 * Before unloading, the atlas instance ID, size and name are captured, then the
 * atlas and the material main texture are cleared. The first glyph search, font
 * assignment or font load that reaches a dormant fallback reloads that same
 * Texture2D by instance ID and restores both references. */
internal sealed class StockFallbackAtlasResidency {
    const string Log = "[QUAMEVIK Fallback Atlas] ";
    /// <summary>
    /// Set last in the constructor and cleared first in Dispose; the static hook methods can reach
    /// the instance only through it.
    /// </summary>
    static StockFallbackAtlasResidency current;
    /// <summary>
    /// The same property id is used to clear, mark, check and refill the material slot, so every
    /// step agrees on the one slot being tracked.
    /// </summary>
    static readonly int MainTex = Shader.PropertyToID("_MainTex");

    /// <summary>
    /// Identity snapshot taken before unloading: Id is what Restore reloads, while width, height
    /// and name only confirm that the reloaded object is the same atlas.
    /// </summary>
    sealed class FontAtlas {
        internal readonly int Id;
        internal readonly int Width;
        internal readonly int Height;
        internal readonly string Name;

        internal FontAtlas(Texture2D atlas) {
            Id = atlas.GetInstanceID();
            Width = atlas.width;
            Height = atlas.height;
            Name = atlas.name;
        }
    }

    readonly MethodInfo forceLoad;
    readonly MethodInfo persistent;
    /// <summary>
    /// Fonts whose atlas is unloaded or selected for unloading; entries leave through Restore, the
    /// collision pruning, or Dispose.
    /// </summary>
    readonly Dictionary<TMP_FontAsset, FontAtlas> dormant =
        new Dictionary<TMP_FontAsset, FontAtlas>();
    readonly Coroutine check;
    readonly MonoBehaviour host;

    internal StockFallbackAtlasResidency(MonoBehaviour host, Harmony harmony) {
        this.host = host;
        // Both Object methods are non-public and looked up by reflection; if either is absent the
        // constructor throws before any patch is installed.
        forceLoad = AccessTools.DeclaredMethod(typeof(Object), "ForceLoadFromInstanceID");
        persistent = AccessTools.DeclaredMethod(typeof(Object), "IsPersistent");
        if (forceLoad == null || persistent == null)
            throw new MissingMethodException("Stock fallback atlas identity");
        // Postfix on both SearchForGlyph overloads, the one taking a single asset and the one
        // taking a list, each with an out TMP_Glyph; the font a search returns is restored after
        // the search ends.
        foreach (Type type in new[] { typeof(TMP_FontAsset), typeof(List<TMP_FontAsset>) })
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TMP_FontUtilities),
                "SearchForGlyph", new [] { type, typeof(int),
                typeof(TMP_Glyph).MakeByRefType() }), null, Hook("AfterGlyph"));
        // Prefix on the font setter, so the incoming font has its atlas back before TMP_Text
        // stores it.
        harmony.Patch(AccessTools.PropertySetter(typeof(TMP_Text), "font"),
            Hook("BeforeSetFont"));
        // LoadFontAsset and OnEnable on both concrete text types restore the font a component
        // already holds before it is used.
        foreach (Type type in new[] { typeof(TextMeshPro), typeof(TextMeshProUGUI) }) {
            harmony.Patch(AccessTools.DeclaredMethod(type, "LoadFontAsset"),
                Hook("BeforeLoadFont"));
            harmony.Patch(AccessTools.DeclaredMethod(type, "OnEnable"),
                Hook("BeforeLoadFont"));
        }
        // current is set only after every patch succeeded, and before the coroutine starts, so the
        // hooks already work when atlases are retired.
        current = this;
        check = host.StartCoroutine(RetireUnused());
    }

    static HarmonyMethod Hook(string name) {
        return new HarmonyMethod(typeof(StockFallbackAtlasResidency), name);
    }

    static void AfterGlyph(TMP_FontAsset __result) {
        if (current != null) current.Restore(__result);
    }

    static void BeforeSetFont(TMP_FontAsset __0) {
        if (current != null) current.Restore(__0);
    }

    static void BeforeLoadFont(TMP_Text __instance) {
        if (current != null) current.Restore(__instance.font);
    }

    /// <summary>
    /// The key list is copied before the loop because each Restore removes its font from dormant,
    /// which would break direct enumeration.
    /// </summary>
    internal void Dispose(bool quitting) {
        current = null;
        // Stopping the coroutine first keeps it from retiring more atlases after disposal.
        if (check != null) host.StopCoroutine(check);
        // When the game is quitting, atlases are not reloaded.
        if (!quitting)
            foreach (TMP_FontAsset font in new List<TMP_FontAsset>(dormant.Keys))
                Restore(font);
        dormant.Clear();
    }

    void Restore(TMP_FontAsset font) {
        FontAtlas identity;
        // Fonts never retired, or already restored, return here, so the hooks can call this on
        // every font cheaply.
        if (font == null || !dormant.TryGetValue(font, out identity)) return;
        // If something else already put an atlas back, the slot is no longer marked for this
        // identity, or the slot now holds a texture, a reload would overwrite that state, so the
        // entry is dropped without touching the atlas.
        if (font.atlas != null || !StockTextureSlotOwnership.Owns(
            font.material, MainTex, identity)
            || font.material.GetTexture(MainTex) != null) {
            StockTextureSlotOwnership.Forget(font.material, MainTex, identity);
            dormant.Remove(font);
            return;
        }

        Stopwatch watch = Stopwatch.StartNew();
        Texture2D atlas = forceLoad.Invoke(null, new object[] { identity.Id })
            as Texture2D;
        // A mismatch throws before the entry is removed, so a later hook call on the same font
        // attempts the reload again.
        if (atlas == null || atlas.width != identity.Width
            || atlas.height != identity.Height
            || atlas.name != identity.Name)
            throw new InvalidOperationException("Unable to restore font atlas " + identity.Name);
        // Both references are restored, matching the two that the retire loop cleared.
        font.atlas = atlas;
        font.material.SetTexture(MainTex, atlas);
        dormant.Remove(font);
        Debug.Log("[QUAMEVIK Fallback Atlas] restored "
            + font.name + " ms=" + watch.Elapsed.TotalMilliseconds.ToString("F1"));
    }

    /// <summary>
    /// Diagnostic probe: finds the first dormant font with a character from U+3000 to U+FFFF
    /// outside the surrogate range and searches for it, which runs the AfterGlyph postfix and
    /// reloads the atlas. It then checks that the same font, a glyph, the original atlas instance
    /// and the material main texture all came back. For 0x3042 the text holds the font name,
    /// U+3042, the character and the elapsed milliseconds.
    /// </summary>
    internal static string AuditFallback() {
        if (current == null || current.dormant.Count == 0) return
            "No dormant fallback atlas qualified.";
        foreach (KeyValuePair<TMP_FontAsset, FontAtlas> item in current.dormant)
            foreach (int unicode in item.Key.characterDictionary.Keys)
                if (unicode >= 0x3000 && unicode <= 0xffff
                    && !char.IsSurrogate((char)unicode)) {
                    FontAtlas expected = item.Value;
                    Stopwatch watch = Stopwatch.StartNew();
                    TMP_Glyph glyph;
                    TMP_FontAsset owner = TMP_FontUtilities.SearchForGlyph(item.Key,
                        unicode, out glyph);
                    Texture2D atlas = owner == null ? null : owner.atlas;
                    if (owner != item.Key || glyph == null || atlas == null
                        || atlas.GetInstanceID() != expected.Id
                        || owner.material.mainTexture != atlas)
                        throw new InvalidOperationException(
                            "Fallback glyph did not restore its original atlas");
                    // Returning on the first probe matters: the restore inside SearchForGlyph
                    // removed this entry from the dictionary being enumerated.
                    return owner.name + " U+" + unicode.ToString("X4") + " "
                        + (char)unicode + " "
                        + watch.Elapsed.TotalMilliseconds.ToString("F1") + "ms";
                }
        // Reached when no dormant font has a character in the probe range.
        return "Dormant atlas list has no CJK probe glyph.";
    }

    IEnumerator RetireUnused() {
        /* Sample once, a few seconds after flight becomes ready. */
        yield return new WaitUntil(() => HighLogic.LoadedSceneIsFlight && FlightGlobals.ready);
        // The wait uses real time, so a changed time scale does not alter it; the scene is checked
        // again afterwards because it may have changed in the meantime.
        yield return new WaitForSecondsRealtime(4);
        if (HighLogic.LoadedSceneIsFlight && TMP_Settings.fallbackFontAssets != null) {
            // The default font always counts as in use.
            HashSet<TMP_FontAsset> foreground = new HashSet<TMP_FontAsset> {
                TMP_Settings.defaultFontAsset
            };
            foreach (TMP_Text text in Resources.FindObjectsOfTypeAll<TMP_Text>()) {
                if (text == null) continue;
                Type type = text.GetType();
                // Active text marks its font as in use. Inactive text marks it only when its exact
                // type is neither TextMeshPro nor TextMeshProUGUI, so subclasses and other
                // TMP_Text types keep their fonts resident even when disabled.
                if (text.isActiveAndEnabled || (type != typeof(TextMeshPro)
                    && type != typeof(TextMeshProUGUI))) foreground.Add(text.font);
            }
            TMP_FontAsset[] assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Candidates are the global fallback list plus every loaded asset's own fallback list;
            // the set removes duplicates.
            HashSet<TMP_FontAsset> reachable =
                new HashSet<TMP_FontAsset>(TMP_Settings.fallbackFontAssets);
            foreach (TMP_FontAsset asset in assets)
                if (asset != null && asset.fallbackFontAssets != null)
                    reachable.UnionWith(asset.fallbackFontAssets);
            foreach (TMP_FontAsset fallback in reachable) {
                if (fallback == null || foreground.Contains(fallback)
                    || fallback.fontAssetType != TMP_FontAsset.FontAssetTypes.SDF)
                    continue;
                Texture2D atlas = fallback.atlas;
                // A mipmapCount of 1 means only the base level exists. Math.Min requires both
                // sides to reach 2048, so a 4096 by 1024 atlas gives 1024 and is skipped.
                if (atlas == null || atlas.format != TextureFormat.Alpha8
                    || atlas.mipmapCount != 1
                    || Math.Min(atlas.width, atlas.height) < 2048
                    || fallback.material == null
                    || fallback.material.mainTexture != atlas) continue;
                if (!(bool)persistent.Invoke(null, new object[] { atlas })) continue;
                dormant.Add(fallback, new FontAtlas(atlas));
            }
            if (dormant.Count == 0) {
                Debug.Log("[QUAMEVIK Fallback Atlas] retired=0");
                yield break;
            }
            // maps records the first font asset seen for each atlas across all loaded assets, not
            // only the candidates, so a candidate that shares its atlas with any font is caught.
            Dictionary<Texture, TMP_FontAsset> maps =
                new Dictionary<Texture, TMP_FontAsset>();
            HashSet<TMP_FontAsset> collided = new HashSet<TMP_FontAsset>();
            foreach (TMP_FontAsset asset in assets) {
                if (asset == null || asset.atlas == null) continue;
                TMP_FontAsset existing;
                // A second owner marks both fonts; if three fonts share an atlas, the first is
                // added again, which the set ignores.
                if (maps.TryGetValue(asset.atlas, out existing)) {
                    collided.Add(existing);
                    collided.Add(asset);
                } else maps.Add(asset.atlas, asset);
            }
            HashSet<Material> parallax = StockScaledTextureResidency.GetParallaxMaterials();
            List<int> ids = new List<int>();
            foreach (Material material in
                Resources.FindObjectsOfTypeAll<Material>()) {
                if (material == null || parallax.Contains(material)
                    || material.shader == null) continue;
                // GetTexturePropertyNameIDs refills the same list for each material.
                material.GetTexturePropertyNameIDs(ids);
                foreach (int id in ids) {
                    Texture texture = material.GetTexture(id);
                    TMP_FontAsset owner;
                    // An atlas found anywhere but its own font material's _MainTex slot has
                    // another user, so its font stays resident.
                    if (texture != null && maps.TryGetValue(texture, out owner)
                        && (owner.material != material
                        || id != MainTex))
                        collided.Add(owner);
                }
            }
            // Removing a font that was never a candidate does nothing.
            foreach (TMP_FontAsset asset in collided)
                dormant.Remove(asset);
            long bytes = 0;
            foreach (KeyValuePair<TMP_FontAsset, FontAtlas> item
                in dormant) {
                TMP_FontAsset asset = item.Key;
                Texture2D atlas = asset.atlas;
                // Both references are cleared and the slot marked before unloading, so Restore
                // later finds the empty, marked slot it expects.
                asset.atlas = null;
                asset.material.SetTexture(MainTex, null);
                StockTextureSlotOwnership.Mark(asset.material, MainTex,
                    item.Value);
                // If unloading throws, the atlas is put back, the slot is refilled only if it is
                // still marked, and the exception is rethrown, which ends the coroutine.
                try { Resources.UnloadAsset(atlas); } catch {
                    asset.atlas = atlas;
                    if (StockTextureSlotOwnership.Owns(asset.material, MainTex,
                        item.Value))
                        asset.material.SetTexture(MainTex, atlas);
                    throw;
                }
                // Alpha8 uses one byte per texel, so a 2048 by 2048 atlas adds 4194304; the cast
                // to long happens before the multiply.
                bytes += (long)item.Value.Width * item.Value.Height;
            }
            Debug.Log("[QUAMEVIK Fallback Atlas] retired=" + dormant.Count
                + " bytes=" + bytes);
        }
    }
}
