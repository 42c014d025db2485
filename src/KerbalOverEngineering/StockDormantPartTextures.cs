/*
 * Frees memory held by large compressed stock part textures that nothing live is using, then
 * reloads each one from its DDS file just before game code can reach it again. The constructor
 * installs Harmony prefixes on texture, model, part-load and variant lookups, and may rewrite two
 * prefab clone calls. Flight-ready and space-center-ready events start the FindDormant coroutine,
 * which clears the textures and fills the retired, byPrefab, byVariant and models indexes. The
 * static hooks reach the instance through current, look up those indexes and call Restore. Each
 * Restore removes its entry from every index, and SceneSwitch or Dispose restore whatever is left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

internal sealed class StockDormantPartTextures
{
    private const string Log = "[QUAMEVIK Dormant Part Textures] ";
    /// <summary>
    /// Lets the static Harmony hooks reach the live instance; set at the end of the constructor and
    /// cleared in Dispose, so hooks do nothing outside that window.
    /// </summary>
    private static StockDormantPartTextures current;
    private readonly MonoBehaviour host;
    /// <summary>
    /// Bound to a fresh DatabaseLoaderTexture_DDS instance's Read method; Restore uses it to
    /// rebuild a texture from its file path.
    /// </summary>
    private readonly Func<string, Texture2D> loadDds;
    private readonly bool includeVariants = RalnotraStockTextureSettings.Get(
        "QUAMEVIK_STOCK_PART_VARIANT_EVICTION") == "1";
    private readonly bool spaceCenterReadsPrefabsOnDemand;
    /// <summary>
    /// True only when the clone hooks installed and either a replacement is active or the
    /// environment variable is "1"; only then does the space center scene start a scan.
    /// </summary>
    private readonly bool initialSpaceCenterRetirement;
    /// <summary>
    /// Retired entries keyed by texture database name, ignoring case, so "Squad/Parts/X" and
    /// "squad/parts/x" hit the same entry in BeforeTexture.
    /// </summary>
    private readonly Dictionary<string, Entry> retired =
        new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each dormant prefab, icon or model root, the entries that must be reloaded before it is
    /// cloned or returned.
    /// </summary>
    private readonly Dictionary<GameObject, List<Entry>> byPrefab =
        new Dictionary<GameObject, List<Entry>>();
    /// <summary>
    /// Variant materials mapped to the retired entries they use, so applying a variant restores its
    /// textures first.
    /// </summary>
    private readonly Dictionary<Material, List<Entry>> byVariant =
        new Dictionary<Material, List<Entry>>();
    /// <summary>
    /// Stock part models by exact name; cleared whenever nothing is retired, which makes
    /// BeforeModel a no-op.
    /// </summary>
    private readonly Dictionary<string, GameObject> models =
        new Dictionary<string, GameObject>(StringComparer.Ordinal);
    private Coroutine scan;

    internal StockDormantPartTextures(MonoBehaviour host, Harmony harmony)
    {
        this.host = host;
        loadDds = (Func<string, Texture2D>)Delegate.CreateDelegate(typeof(Func<string, Texture2D>),
            new DatabaseLoaderTexture_DDS(),
            AccessTools.DeclaredMethod(typeof(DatabaseLoaderTexture_DDS), "Read"));
        // Each Patch throws when its method is missing, so construction fails outright rather than
        // leaving some lookups unhooked.
        Patch(harmony, typeof(ProtoPartSnapshot), "Load", "BeforePart", typeof(Vessel), typeof(bool));
        if (includeVariants)
        {
            Patch(harmony, typeof(ModulePartVariants), "ApplyVariant", "BeforeVariant",
                typeof(Part), typeof(Transform), typeof(PartVariant), typeof(Material[]),
                typeof(bool), typeof(int));
        }
        Patch(harmony, typeof(GameDatabase), "GetTexture", "BeforeTexture", typeof(string), typeof(bool));
        Patch(harmony, typeof(GameDatabase), "GetTextureInfo", "BeforeTexture", typeof(string));
        Patch(harmony, typeof(GameDatabase), "GetTextureIn", "BeforeTextureIn",
            typeof(string), typeof(string), typeof(bool));
        Patch(harmony, typeof(GameDatabase), "GetTextureInfoIn", "BeforeTextureIn", typeof(string), typeof(string));
        // The model lookups share one prefix because each takes a single string as its first
        // argument.
        foreach (var model in new[] { "GetModel", "GetModelPrefab" })
            Patch(harmony, typeof(GameDatabase), model, "BeforeModel", typeof(string));
        foreach (var model in new[] { "GetModelIn", "GetModelPrefabIn" })
            Patch(harmony, typeof(GameDatabase), model, "BeforeModelIn", typeof(string));
        // False means the space center cannot restore per clone, so SceneSwitch falls back to
        // RestoreAll there.
        spaceCenterReadsPrefabsOnDemand = HookSpaceCenterConsumers(harmony);
        initialSpaceCenterRetirement = spaceCenterReadsPrefabsOnDemand &&
            (RalnotraTextureReplacement.Current != null ||
             Environment.GetEnvironmentVariable("QUAMEVIK_STOCK_KSC_INITIAL_RETIREMENT") == "1");
        // Assigned only after every patch is in place; a throwing Patch leaves current unset.
        current = this;
        if (initialSpaceCenterRetirement)
            GameEvents.onLevelWasLoadedGUIReady.Add(SpaceCenterReady);
        GameEvents.onFlightReady.Add(FlightReady);
    }

    private static void Patch(Harmony harmony, Type type, string method, string prefix,
        params Type[] arguments)
    {
        // The argument types select one overload; a null result means no exact match.
        var original = AccessTools.DeclaredMethod(type, method, arguments);
        if (original == null)
            throw new MissingMethodException(type.FullName, method);
        // The prefix is looked up by name on this class; its void return lets the original always
        // run after it.
        harmony.Patch(original, prefix: new HarmonyMethod(typeof(StockDormantPartTextures), prefix));
    }

    /// <summary>
    /// Installs the clone transpilers only when both methods exist and each has exactly one
    /// matching Instantiate site; returns whether both are patched.
    /// </summary>
    private static bool HookSpaceCenterConsumers(Harmony harmony)
    {
        // The ship loader and the part snapshot clone prefabs directly; restoring
        // textures before each clone keeps those clones complete.
        var ship = AccessTools.DeclaredMethod(typeof(ShipConstruct), "LoadShip",
            new[] { typeof(ConfigNode), typeof(uint), typeof(bool), typeof(string).MakeByRefType() });
        var snapshot = AccessTools.DeclaredMethod(typeof(CraftThumbnail), "TakePartSnapshot",
            new[] { typeof(string), typeof(StoredPart), typeof(Part), typeof(int), typeof(string),
                typeof(string).MakeByRefType(), typeof(float), typeof(float), typeof(float),
                typeof(float), typeof(float), typeof(int) });
        if (ship == null || snapshot == null)
            return false;

        var replace = new HarmonyMethod(typeof(StockDormantPartTextures), "ReplacePrefabClone");
        try
        {
            if (!HasPrefabClone(ship, "partPrefab") || !HasPrefabClone(snapshot, "iconPrefab"))
                return false;
            harmony.Patch(ship, transpiler: replace);
            harmony.Patch(snapshot, transpiler: replace);
            return true;
        }
        catch (Exception exception)
        {
            // Rolls back both transpilers when patching fails, so neither method stays
            // half-hooked.
            harmony.Unpatch(ship, replace.method);
            harmony.Unpatch(snapshot, replace.method);
            Debug.LogWarning(Log + "space center uses bulk restore: " +
                exception.GetBaseException().Message);
            return false;
        }
    }

    private static bool HasPrefabClone(MethodBase method, string field)
    {
        // Checks the unpatched IL, so the count of one also holds for what ReplacePrefabClone will
        // see.
        var instructions = PatchProcessor.GetOriginalInstructions(method);
        return PrefabCloneSites(instructions, field).Count() == 1;
    }

    private static IEnumerable<CodeInstruction> ReplacePrefabClone(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        // The same transpiler serves both methods; the declaring type picks the field and the
        // replacement.
        bool isPart = __originalMethod.DeclaringType == typeof(ShipConstruct);
        var code = instructions.ToList();
        var clone = PrefabCloneSites(code, isPart ? "partPrefab" : "iconPrefab").Single();
        // ClonePart and CloneIcon take and return the same types as the Instantiate they replace,
        // so the IL stack stays balanced.
        clone.operand = AccessTools.DeclaredMethod(typeof(StockDormantPartTextures),
            isPart ? "ClonePart" : "CloneIcon");
        return code;
    }

    /// <summary>
    /// Restores the prefab's retired textures before cloning, so the clone gets complete materials;
    /// with nothing retired it clones at once.
    /// </summary>
    private static Part ClonePart(Part prefab)
    {
        if (current != null && current.retired.Count > 0 && prefab != null)
            current.RestorePrefab(prefab.gameObject);
        return UnityEngine.Object.Instantiate(prefab);
    }

    private static GameObject CloneIcon(GameObject prefab)
    {
        if (current != null && current.retired.Count > 0 && prefab != null)
            current.RestorePrefab(prefab);
        return UnityEngine.Object.Instantiate(prefab);
    }

    /// <summary>
    /// Always stops a running scan. Flight keeps retired textures; the space center keeps them only
    /// if clones restore on demand. Any other scene restores everything.
    /// </summary>
    internal void SceneSwitch(GameScenes destination)
    {
        StopScan();
        if (destination == GameScenes.FLIGHT)
            return;
        if (destination == GameScenes.SPACECENTER && spaceCenterReadsPrefabsOnDemand)
        {
            Debug.Log(Log + "spaceCenterDeferred=" + retired.Count);
            return;
        }
        RestoreAll();
    }

    internal void Dispose(bool quitting)
    {
        GameEvents.onFlightReady.Remove(FlightReady);
        if (initialSpaceCenterRetirement)
            GameEvents.onLevelWasLoadedGUIReady.Remove(SpaceCenterReady);
        StopScan();
        // On quit nothing is reloaded, since the textures are no longer needed.
        if (!quitting)
            RestoreAll();
        current = null;
    }

    private void StopScan()
    {
        if (scan == null) return;
        host.StopCoroutine(scan);
        scan = null;
    }
    private void FlightReady()
    {
        // Starts a scan only when none is running and nothing is retired; the stale prefab and
        // variant indexes are cleared first.
        if (scan == null && retired.Count == 0)
        {
            byPrefab.Clear();
            byVariant.Clear();
            scan = host.StartCoroutine(FindDormant(true));
        }
    }
    private void SpaceCenterReady(GameScenes scene)
    {
        if (scene == GameScenes.SPACECENTER && scan == null && retired.Count == 0)
            scan = host.StartCoroutine(FindDormant(false));
    }

    /// <summary>
    /// Runs before a stored part is loaded, reloading its prefab's textures so the new part is
    /// complete.
    /// </summary>
    private static void BeforePart(ProtoPartSnapshot __instance)
    {
        if (current != null && __instance.partPrefab != null)
            current.RestorePrefab(__instance.partPrefab.gameObject);
    }

    /// <summary>
    /// Only present when variant eviction is on; restores every retired entry used by the variant's
    /// materials before it is applied.
    /// </summary>
    private static void BeforeVariant(PartVariant variant)
    {
        if (current == null || variant == null || variant.Materials == null ||
            current.byVariant.Count == 0) return;
        foreach (var material in variant.Materials)
        {
            List<Entry> entries;
            if (material != null && current.byVariant.TryGetValue(material, out entries))
                current.RestoreEntries(entries);
        }
    }

    /// <summary>
    /// __0 is the requested texture name. A match reloads it, so the lookup finds a live texture.
    /// </summary>
    private static void BeforeTexture(string __0)
    {
        Entry entry;
        if (current != null && __0 != null && current.retired.TryGetValue(__0, out entry))
            current.Restore(entry);
    }

    private static void BeforeTextureIn(string __0, string __1)
    {
        if (__0 == null || __1 == null || current == null || current.retired.Count == 0) return;
        // Keeps __0 up to and including its last slash and appends __1, e.g.
        // "Squad/Parts/Engine/model" and "tex" give "Squad/Parts/Engine/tex". With no slash,
        // LastIndexOf returns -1 and only __1 remains.
        BeforeTexture(__0.Substring(0, __0.LastIndexOf('/') + 1) + __1);
    }

    private static void BeforeModel(string __0)
    {
        GameObject model;
        if (current != null && __0 != null && current.models.TryGetValue(__0, out model))
            current.RestorePrefab(model);
    }

    private static void BeforeModelIn(string __0)
    {
        if (current == null || __0 == null || current.retired.Count == 0) return;
        foreach (var model in GameDatabase.Instance.databaseModel)
        {
            if (model == null) continue;
            var name = model.name;
            int slash = name.LastIndexOf('/');
            // Matches only a model directly inside the __0 directory: for "Squad/Parts/Foo",
            // "Squad/Parts/Foo/model" matches but "Squad/Parts/Foo/sub/model" does not. Only the
            // first match is restored.
            if (slash == __0.Length && name.StartsWith(__0, StringComparison.Ordinal))
            {
                current.RestorePrefab(model);
                return;
            }
        }
    }

    /// <summary>
    /// Maps every renderer under root, inactive ones included, to that root; a later Register for
    /// the same renderer replaces the earlier owner.
    /// </summary>
    private static void Register(Dictionary<Renderer, GameObject> roots, GameObject root)
    {
        if (root == null)
            return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            roots[renderer] = root;
    }

    private static void ProtectProtoParts(HashSet<string> inUse, ProtoVessel vessel)
    {
        if (vessel == null || vessel.protoPartSnapshots == null)
            return;
        foreach (var part in vessel.protoPartSnapshots)
            if (part != null) inUse.Add(part.partName);
    }

    /// <summary>
    /// Only textures and models under these stock part folders are considered, compared without
    /// case.
    /// </summary>
    private static bool IsStockPartPath(string path)
    {
        return path != null &&
            (path.StartsWith("Squad/Parts/", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("SquadExpansion/MakingHistory/Parts/", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("SquadExpansion/Serenity/Parts/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The block-compressed formats whose sizes Entry can compute and whose files Restore reloads.
    /// </summary>
    private static bool Supported(TextureFormat format)
    {
        switch (format)
        {
            case TextureFormat.DXT1:
            case TextureFormat.DXT5:
            case TextureFormat.BC4:
            case TextureFormat.BC7:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Roots with no index entry have nothing retired, so this does nothing for them.
    /// </summary>
    private void RestorePrefab(GameObject root)
    {
        List<Entry> entries;
        if (byPrefab.TryGetValue(root, out entries)) RestoreEntries(entries);
    }

    /// <summary>
    /// Restore always removes the entry from this list through DetachSlots, so the loop shrinks the
    /// list until it is empty. false lets entries with no slot left to refill be detached without a
    /// reload.
    /// </summary>
    private void RestoreEntries(List<Entry> entries)
    {
        while (entries.Count > 0) Restore(entries[0], false);
    }

    private void RestoreAll()
    {
        int before = retired.Count;
        var stopwatch = Stopwatch.StartNew();
        // Iterates a copy because Restore removes entries from retired.
        foreach (var entry in retired.Values.ToArray())
            Restore(entry, true);
        byPrefab.Clear();
        byVariant.Clear();
        models.Clear();
        if (before > 0)
            Debug.Log(Log + "sceneRestore=" + before + " ms=" +
                stopwatch.Elapsed.TotalMilliseconds.ToString("F1"));
    }

    /// <summary>
    /// Reloads one retired texture and refills the slots it was cleared from, then drops it from
    /// the indexes; a file that no longer matches throws.
    /// </summary>
    private void Restore(Entry entry, bool requireDatabaseTexture = true)
    {
        // The database already holds a texture again, so only the ownership marks and index links
        // are dropped; materials are left alone.
        if (entry.Info.texture != null)
        {
            foreach (var slot in entry.Slots)
                StockTextureSlotOwnership.Forget(slot.Material, slot.Property, entry);
            UnlinkRestored(entry);
            return;
        }
        // When no slot is still empty and owned by this entry, it is only detached. It stays in
        // retired, so a later lookup by name still reloads it.
        if (!requireDatabaseTexture && !entry.Slots.Any(
                slot => NeedsRestore(slot, entry)))
        {
            DetachSlots(entry);
            return;
        }
        var texture = loadDds(entry.Info.file.fullPath);
        // The reload must match the evicted texture's graphics format, size and mip count;
        // otherwise the result is destroyed and the mismatch thrown.
        if (texture == null || texture.graphicsFormat != entry.Sampler.GraphicsFormat ||
            texture.width != entry.Width || texture.height != entry.Height ||
            texture.mipmapCount != entry.Mips)
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("Stock DDS no longer matches the loaded texture: " + entry.Info.name);
        }
        texture.name = entry.Name;
        // Reapplies the filtering and wrap settings captured from the original texture at
        // eviction.
        entry.Sampler.Apply(texture);
        entry.Info.texture = texture;
        // Only slots still empty and owned by this entry are refilled, so a texture that another
        // writer put in a slot is kept.
        foreach (var slot in entry.Slots)
            if (NeedsRestore(slot, entry))
                slot.Material.SetTexture(slot.Property, texture);
        UnlinkRestored(entry);
    }

    /// <summary>
    /// A slot needs the texture back only while its material lives, the property is still empty and
    /// the ownership record names this entry.
    /// </summary>
    private static bool NeedsRestore(Slot slot, Entry entry)
    {
        return slot.Material != null &&
            slot.Material.GetTexture(slot.Property) == null &&
            StockTextureSlotOwnership.Owns(slot.Material, slot.Property, entry);
    }

    private void UnlinkRestored(Entry entry)
    {
        retired.Remove(entry.Info.name);
        DetachSlots(entry);
        // With nothing retired, the model map is emptied so BeforeModel stops restoring.
        if (retired.Count == 0) models.Clear();
    }

    /// <summary>
    /// Removes the entry from the variant index and from each of its roots' prefab lists, dropping
    /// lists that become empty, then forgets its slots.
    /// </summary>
    private void DetachSlots(Entry entry)
    {
        foreach (var slot in entry.Slots)
        {
            RemoveIndexEntry(byVariant, slot.Material, entry);
            foreach (var root in slot.Roots)
                RemoveIndexEntry(byPrefab, root, entry);
        }
        entry.Slots.Clear();
    }

    private static void RemoveIndexEntry<TKey>(Dictionary<TKey, List<Entry>> index,
        TKey key, Entry entry)
    {
        List<Entry> entries;
        if (index.TryGetValue(key, out entries) && entries.Remove(entry) && entries.Count == 0)
            index.Remove(key);
    }

    /// <summary>
    /// One evicted database texture, with what Restore needs to rebuild and check it and the
    /// material slots it was cleared from.
    /// </summary>
    private sealed class Entry
    {
        internal readonly GameDatabase.TextureInfo Info;
        internal readonly StockTextureSampler Sampler;
        internal readonly int Width, Height, Mips;
        internal readonly long ByteSize;
        internal readonly string Name;
        /// <summary>
        /// Set during the scan when anything live or outside the tracked stock materials uses the
        /// texture; protected entries are never retired.
        /// </summary>
        internal bool Protected;
        internal readonly List<Slot> Slots = new List<Slot>();

        internal Entry(GameDatabase.TextureInfo info)
        {
            Info = info;
            var texture = info.texture;
            Sampler = new StockTextureSampler(texture);
            Name = texture.name;
            Width = texture.width;
            Height = texture.height;
            Mips = texture.mipmapCount;
            // DXT1 and BC4 use 8 bytes per 4x4 block, DXT5 and BC7 use 16.
            int unitBytes = texture.format == TextureFormat.DXT1 || texture.format == TextureFormat.BC4 ? 8 : 16;
            // Sums blocks over all mips, rounding up. For 1024x1024 DXT5, mip 0 is 256 by 256
            // blocks of 16 bytes, 1,048,576 bytes; below 4 pixels, Max and rounding keep one block
            // per side.
            for (int mip = 0; mip < Mips; mip++)
                ByteSize += (long)((Math.Max(1, Width >> mip) + 3) / 4) *
                    ((Math.Max(1, Height >> mip) + 3) / 4) * unitBytes;
        }
    }

    /// <summary>
    /// One texture property on one material that held an entry's texture. Roots lists the dormant
    /// objects that use that material.
    /// </summary>
    private sealed class Slot
    {
        internal readonly Material Material;
        internal readonly int Property;
        internal readonly Entry Entry;
        internal readonly HashSet<GameObject> Roots = new HashSet<GameObject>();

        internal Slot(Material material, int property, Entry entry)
        { Material = material; Property = property; Entry = entry; }
    }

    /// <summary>
    /// Yields each call to the one-argument generic UnityEngine.Object.Instantiate whose return
    /// type matches the AvailablePart field loaded just before it; starting at 1 leaves room for
    /// the preceding load.
    /// </summary>
    private static IEnumerable<CodeInstruction> PrefabCloneSites(
        IList<CodeInstruction> instructions, string fieldName)
    {
        var field = AccessTools.DeclaredField(typeof(AvailablePart), fieldName);
        for (int index = 1; index < instructions.Count; index++)
        {
            var target = instructions[index].operand as MethodInfo;
            if (instructions[index - 1].LoadsField(field) &&
                instructions[index].opcode == OpCodes.Call &&
                target != null && target.DeclaringType == typeof(UnityEngine.Object) &&
                target.IsGenericMethod && target.Name == "Instantiate" &&
                target.GetParameters().Length == 1 && target.ReturnType == field.FieldType)
                yield return instructions[index];
        }
    }

    /// <summary>
    /// Runs over several frames. It gathers protected parts, dormant roots and candidate textures,
    /// then clears every texture whose slots are all reachable only through dormant roots.
    /// </summary>
    private IEnumerator FindDormant(bool inFlight)
    {
        // In flight the scan waits five real-time seconds before it runs.
        if (inFlight)
            yield return new WaitForSecondsRealtime(5f);
        var owners = new Dictionary<Renderer, GameObject>();
        var variants = new Dictionary<Material, HashSet<GameObject>>();
        var protectedVariantMaterials = new HashSet<Material>();
        var usedInFlight = new HashSet<string>(StringComparer.Ordinal);
        // Parts on loaded vessels, unloaded vessels and, outside flight, every saved vessel are
        // recorded so their variant materials stay untouched.
        if (includeVariants)
        {
            if (FlightGlobals.Vessels != null)
                foreach (var flightVessel in FlightGlobals.Vessels)
                {
                    if (flightVessel == null)
                        continue;
                    if (flightVessel.parts != null)
                        foreach (var part in flightVessel.parts)
                            if (part != null && part.partInfo != null)
                                usedInFlight.Add(part.partInfo.name);
                    ProtectProtoParts(usedInFlight, flightVessel.protoVessel);
                }
            var game = HighLogic.CurrentGame;
            if (!inFlight && game != null && game.flightState != null &&
                game.flightState.protoVessels != null)
                foreach (var protoVessel in game.flightState.protoVessels)
                    ProtectProtoParts(usedInFlight, protoVessel);
        }
        foreach (var available in PartLoader.LoadedPartsList)
        {
            var prefab = available == null ? null : available.partPrefab;
            if (prefab == null)
                continue;
            // Cargo parts are always protected, as are parts named in usedInFlight.
            bool isCargo = prefab.FindModuleImplementing<ModuleCargoPart>() != null;
            bool protectedPart = isCargo || usedInFlight.Contains(available.name);
            if (includeVariants && prefab.variants != null && prefab.variants.variantList != null)
                foreach (var variant in prefab.variants.variantList)
                    if (variant != null && variant.Materials != null)
                        foreach (var material in variant.Materials)
                        {
                            if (material == null) continue;
                            if (protectedPart)
                            {
                                protectedVariantMaterials.Add(material);
                                continue;
                            }
                            HashSet<GameObject> prefabs;
                            if (!variants.TryGetValue(material, out prefabs))
                            { prefabs = new HashSet<GameObject>(); variants.Add(material, prefabs); }
                            prefabs.Add(prefab.gameObject);
                        }
            // Without variant eviction, parts that have variants are not registered as owners, so
            // their textures stay protected.
            if (!protectedPart && (includeVariants || prefab.variants == null))
            {
                Register(owners, prefab.gameObject);
                Register(owners, available.iconPrefab);
            }
        }

        // Stock models become owners too, and BeforeModel restores them by name.
        models.Clear();
        foreach (var model in GameDatabase.Instance.databaseModel)
        {
            if (model == null || !IsStockPartPath(model.name) || models.ContainsKey(model.name))
                continue;
            models.Add(model.name, model);
            Register(owners, model);
        }
        yield return null;

        var entries = new Dictionary<Texture2D, Entry>();
        foreach (var info in GameDatabase.Instance.databaseTexture)
        {
            if (info == null || info.texture == null || info.file == null ||
                !IsStockPartPath(info.name) ||
                !string.Equals(info.file.fileExtension, "dds", StringComparison.OrdinalIgnoreCase))
                continue;
            var texture = info.texture;
            // Only non-readable textures at least 512 pixels on a side in a supported format
            // become candidates.
            if (!texture.isReadable && Math.Max(texture.width, texture.height) >= 512 &&
                Supported(texture.format))
                entries[texture] = new Entry(info);
        }
        // A texture object shared by several database entries is protected, since retiring one
        // entry would also null the texture under the other names.
        foreach (var info in GameDatabase.Instance.databaseTexture)
        {
            Entry entry;
            if (info != null && info.texture != null && entries.TryGetValue(info.texture, out entry) &&
                !ReferenceEquals(info, entry.Info)) entry.Protected = true;
        }
        yield return null;

        var byMaterial = new Dictionary<Material, List<Slot>>();
        var propertyIds = new List<int>();
        var parallaxMaterials = StockScaledTextureResidency.GetParallaxMaterials();
        // Parallax materials are skipped outright. A candidate used by any non-"KSP/" shader or by
        // a protected variant material becomes protected; the rest become slots.
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (material == null || parallaxMaterials.Contains(material) || material.shader == null)
                continue;
            bool stockPartMaterial = material.shader.name.StartsWith(
                "KSP/", StringComparison.Ordinal);
            material.GetTexturePropertyNameIDs(propertyIds);
            foreach (var property in propertyIds)
            {
                var texture = material.GetTexture(property) as Texture2D;
                Entry entry;
                if (texture != null && entries.TryGetValue(texture, out entry))
                {
                    if (!stockPartMaterial || protectedVariantMaterials.Contains(material))
                        entry.Protected = true;
                    else
                    {
                        List<Slot> slots;
                        if (!byMaterial.TryGetValue(material, out slots))
                        { slots = new List<Slot>(); byMaterial.Add(material, slots); }
                        var slot = new Slot(material, property, entry);
                        HashSet<GameObject> prefabs;
                        // A variant material's slot starts with every prefab that offers that
                        // variant as a root.
                        if (variants.TryGetValue(material, out prefabs))
                            slot.Roots.UnionWith(prefabs);
                        slots.Add(slot);
                        entry.Slots.Add(slot);
                    }
                }
            }
        }

        var materials = new List<Material>();
        foreach (var renderer in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            if (renderer == null) continue;
            GameObject owner;
            owners.TryGetValue(renderer, out owner);
            var scene = renderer.gameObject.scene;
            // Renderers that are visible, active in a loaded scene, or not registered to any root
            // get a null owner and protect every slot on their materials. && binds before ||.
            if (renderer.isVisible || scene.IsValid() && renderer.gameObject.activeInHierarchy)
                owner = null;
            renderer.GetSharedMaterials(materials);
            foreach (var material in materials)
            {
                List<Slot> slots;
                if (material == null || !byMaterial.TryGetValue(material, out slots)) continue;
                foreach (var slot in slots)
                {
                    if (owner == null) slot.Entry.Protected = true;
                    else slot.Roots.Add(owner);
                }
            }
        }
        long restorable = 0;
        var stopwatch = Stopwatch.StartNew();
        foreach (var entry in entries.Values)
        {
            var texture = entry.Info.texture;
            // Retires only unprotected entries whose every slot has a dormant root and still holds
            // this exact texture.
            if (entry.Protected || texture == null || entry.Slots.Count == 0 ||
                entry.Slots.Any(slot => slot.Roots.Count == 0 ||
                    slot.Material.GetTexture(slot.Property) != texture) ||
                retired.ContainsKey(entry.Info.name)) continue;
            foreach (var slot in entry.Slots)
            {
                // Variant materials are indexed so BeforeVariant can find the entry.
                if (variants.ContainsKey(slot.Material))
                {
                    List<Entry> refs;
                    if (!byVariant.TryGetValue(slot.Material, out refs))
                    { refs = new List<Entry>(); byVariant.Add(slot.Material, refs); }
                    if (!refs.Contains(entry)) refs.Add(entry);
                }
                foreach (var root in slot.Roots)
                {
                    List<Entry> refs;
                    if (!byPrefab.TryGetValue(root, out refs))
                    { refs = new List<Entry>(); byPrefab.Add(root, refs); }
                    if (!refs.Contains(entry)) refs.Add(entry);
                }
                // The slot is cleared and marked for this entry before the texture is destroyed,
                // so NeedsRestore later sees an empty, owned slot.
                slot.Material.SetTexture(slot.Property, null);
                StockTextureSlotOwnership.Mark(slot.Material, slot.Property, entry);
            }
            retired.Add(entry.Info.name, entry);
            // Nulling the database reference routes later lookups through BeforeTexture and
            // Restore.
            entry.Info.texture = null;
            restorable += entry.ByteSize;
            UnityEngine.Object.Destroy(texture);
        }
        Debug.Log(Log + "retired=" + retired.Count + " nominalBytes=" + restorable +
            " evictionMs=" + stopwatch.Elapsed.TotalMilliseconds.ToString("F1"));
        // Clearing scan lets later scene switches and events see that no scan is running.
        scan = null;
    }
}
