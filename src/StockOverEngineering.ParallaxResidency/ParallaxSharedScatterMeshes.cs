/*
 * Changes how Parallax scatter setup gets meshes, materials, compute shaders and the biome index
 * map, using Harmony patches. ParallaxSharedScatterMeshes rewrites Parallax IL so that models
 * under the stock models folder give out one shared mesh instead of a new copy, and so that
 * Cleanup does not destroy those shared meshes. Its bootstrap installs it only when the setting is
 * "1" and removes every patch under its owner id if anything fails.
 * QuamevikStockGasGiantMaterialSlots lets the stock material swap on Jool use the shared material
 * array. ParallaxScatterShaderPrewarm prepares shader copies and a biome texture ahead of time,
 * and Parallax's InitShader and UpdateBiomeIndexMap pick them up through prefixes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

internal static class ParallaxSharedScatterMeshes
{
    private const string StockModels = "Parallax_StockScatterTextures/Models/";
    /// <summary>
    /// Maps a model path to its prefab's sharedMesh. An entry whose mesh Unity has since destroyed
    /// compares equal to null, so it is looked up again.
    /// </summary>
    private static readonly Dictionary<string, Mesh> stockMeshes =
        new Dictionary<string, Mesh>(StringComparer.Ordinal);
    /// <summary>
    /// Holds every stock mesh RenderMesh has given out, so that DestroyOwned spares it. Nothing
    /// here removes entries, so the uniqueStockMeshes figure in ReportBody is a running total.
    /// </summary>
    private static readonly HashSet<Mesh> borrowed = new HashSet<Mesh>();
    private static readonly System.Reflection.MethodInfo GetModel =
        AccessTools.DeclaredMethod(typeof(GameDatabase), nameof(GameDatabase.GetModel), new Type[] { typeof(string) });
    private static readonly System.Reflection.MethodInfo GetMesh =
        AccessTools.PropertyGetter(typeof(MeshFilter), nameof(MeshFilter.mesh));
    /// <summary>
    /// Only the one-argument Destroy overload is matched, so a Destroy call that passes a delay is
    /// left as it was.
    /// </summary>
    private static readonly System.Reflection.MethodInfo Destroy =
        AccessTools.DeclaredMethod(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Destroy),
            new Type[] { typeof(UnityEngine.Object) });
    /// <summary>
    /// Per-body counters of RenderMesh results. ReportBody logs them and resets them.
    /// </summary>
    private static int sharedReads;
    private static int ownedReads;

    /// <summary>
    /// Every Patch call throws when its target method is missing or a transpiler finds code of an
    /// unexpected shape. The bootstrap then removes all patches, so meshes are never shared while
    /// Cleanup still destroys them.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        Patch(harmony, typeof(Parallax.ConfigLoader), "PerformAdditionalOperations",
            nameof(ProbeModelWithoutCloning));
        Patch(harmony, typeof(Parallax.ScatterRenderer), "Prerequisites", nameof(ReplaceRenderMeshes));
        Patch(harmony, typeof(Parallax.ScatterRenderer), "Cleanup", nameof(KeepStockMeshes));
        Patch(harmony, typeof(Parallax.Scatter), "CalculateSqrLargestBound", nameof(ReplaceBoundsMesh));
        harmony.Patch(
            AccessTools.DeclaredMethod(
                typeof(Parallax.ScatterManager),
                "DominantBodyLoaded",
                new Type[] { typeof(string), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(ParallaxSharedScatterMeshes), nameof(ReportBody)));
    }

    /// <summary>
    /// Throws MissingMethodException instead of passing a null target to Harmony.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string method, string rewrite)
    {
        System.Reflection.MethodInfo target = AccessTools.DeclaredMethod(type, method);
        if (target == null) throw new System.MissingMethodException(type.FullName, method);
        harmony.Patch(target,
            transpiler: new HarmonyMethod(typeof(ParallaxSharedScatterMeshes), rewrite));
    }

    /// <summary>
    /// Prerequisites must hold exactly three GetModel, GetComponent&lt;MeshFilter&gt;, mesh,
    /// Instantiate sequences.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceRenderMeshes(IEnumerable<CodeInstruction> source)
    {
        return ReplaceMeshReads(source, true, 3, nameof(RenderMesh));
    }

    /// <summary>
    /// CalculateSqrLargestBound must hold exactly one such sequence, with no Instantiate call.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceBoundsMesh(IEnumerable<CodeInstruction> source)
    {
        return ReplaceMeshReads(source, false, 1, nameof(BoundsMesh));
    }

    /// <summary>
    /// The three existence checks are pointed at GetModelPrefab, which takes the same GameDatabase
    /// instance and string path. The stack and the code that tests the result therefore stay valid.
    /// Any other count of GetModel calls aborts the install.
    /// </summary>
    private static IEnumerable<CodeInstruction> ProbeModelWithoutCloning(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> instructions = source.ToList();
        CodeInstruction[] checks = instructions.Where(instruction => instruction.Calls(GetModel)).ToArray();
        if (checks.Length != 3) throw new InvalidOperationException("Unexpected Parallax scatter model checks");
        System.Reflection.MethodInfo replacement = AccessTools.DeclaredMethod(
            typeof(GameDatabase), nameof(GameDatabase.GetModelPrefab), new Type[] { typeof(string) });
        foreach (CodeInstruction instruction in checks) instruction.operand = replacement;
        return instructions;
    }

    /// <summary>
    /// At each GetModel call, the next two instructions must be GetComponent&lt;MeshFilter&gt; and
    /// the mesh getter, plus Instantiate when instantiatesMesh is set. Any other shape throws
    /// instead of leaving a partial rewrite. The replacement is static and takes (GameDatabase,
    /// string), so the instance and path already on the stack become its arguments. It leaves a
    /// Mesh where the last removed call did.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceMeshReads(
        IEnumerable<CodeInstruction> source, bool instantiatesMesh, int required, string replacement)
    {
        List<CodeInstruction> instructions = source.ToList();
        int count = 0;
        int width = instantiatesMesh ? 3 : 2;
        // The bound keeps i + width inside the list, so every index read below exists.
        for (int i = 0; i < instructions.Count - width; i++)
        {
            if (!instructions[i].Calls(GetModel)) continue;
            System.Reflection.MethodInfo getComponent = instructions[i + 1].operand as System.Reflection.MethodInfo;
            System.Reflection.MethodInfo instantiate = instantiatesMesh ? instructions[i + 3].operand as System.Reflection.MethodInfo : null;
            if (getComponent == null || getComponent.DeclaringType != typeof(GameObject)
                || getComponent.Name != nameof(GameObject.GetComponent)
                || getComponent.ReturnType != typeof(MeshFilter)
                || !instructions[i + 2].Calls(GetMesh)
                || (instantiatesMesh && (instantiate == null
                    || instantiate.DeclaringType != typeof(UnityEngine.Object)
                    || instantiate.Name != "Instantiate"
                    || instantiate.ReturnType != typeof(Mesh))))
                throw new InvalidOperationException("Parallax scatter model accessor changed");
            // Call replaces Callvirt because the replacement is a static method.
            instructions[i].opcode = OpCodes.Call;
            instructions[i].operand =
                AccessTools.DeclaredMethod(typeof(ParallaxSharedScatterMeshes), replacement);
            // The removed calls become Nop instead of being deleted, so any labels or jump targets
            // on those instructions stay in place. For example, width 3 turns the GetComponent,
            // mesh and Instantiate calls into three Nops.
            for (int removed = 1; removed <= width; removed++)
            {
                instructions[i + removed].opcode = OpCodes.Nop;
                instructions[i + removed].operand = null;
            }
            count++;
        }
        // A count other than required means the target method changed shape, so the install is
        // aborted.
        if (count != required) throw new InvalidOperationException("Unexpected Parallax scatter model count " + count);
        return instructions;
    }

    /// <summary>
    /// Returns null for a null path, a path outside StockModels, a missing prefab or MeshFilter, or
    /// a prefab with any MonoBehaviour in its hierarchy, inactive ones included. On null, callers
    /// fall back to the original per-call copy.
    /// </summary>
    private static Mesh FindStockMesh(GameDatabase database, string path)
    {
        if (path == null || !path.StartsWith(StockModels, StringComparison.Ordinal)) return null;
        if (stockMeshes.TryGetValue(path, out Mesh mesh) && mesh != null) return mesh;
        GameObject prefab = database.GetModelPrefab(path);
        MeshFilter filter = prefab == null ? null : prefab.GetComponent<MeshFilter>();
        // Reading MeshFilter.mesh gives the caller its own copy, while sharedMesh returns the
        // asset itself. This is why a shared result must never be destroyed.
        mesh = filter == null || prefab.GetComponentsInChildren<MonoBehaviour>(true).Length > 0
            ? null : filter.sharedMesh;
        if (mesh != null) stockMeshes[path] = mesh;
        return mesh;
    }

    private static Mesh BoundsMesh(GameDatabase database, string path)
    {
        Mesh stock = FindStockMesh(database, path);
        // The fallback repeats the original expression that the transpiler removed, without
        // Instantiate.
        return stock != null ? stock : database.GetModel(path).GetComponent<MeshFilter>().mesh;
    }

    /// <summary>
    /// A stock mesh is returned uncopied and counted as shared. Any other path gets an Instantiate
    /// copy, as before, counted as owned.
    /// </summary>
    private static Mesh RenderMesh(GameDatabase database, string path)
    {
        Mesh stock = FindStockMesh(database, path);
        if (stock == null)
        {
            ownedReads++;
            return UnityEngine.Object.Instantiate(database.GetModel(path).GetComponent<MeshFilter>().mesh);
        }
        sharedReads++;
        // Recorded so that the rewritten Cleanup leaves this mesh alive.
        borrowed.Add(stock);
        return stock;
    }

    /// <summary>
    /// Stands in for Object.Destroy in Cleanup with the same signature, so the argument already on
    /// the stack is consumed unchanged. Non-mesh assets and meshes that were never borrowed are
    /// still destroyed.
    /// </summary>
    private static void DestroyOwned(UnityEngine.Object asset)
    {
        Mesh mesh = asset as Mesh;
        if (mesh == null || !borrowed.Contains(mesh)) UnityEngine.Object.Destroy(asset);
    }

    /// <summary>
    /// Postfix on DominantBodyLoaded; only the body name argument is taken. Nothing is logged when
    /// neither counter moved since the last report.
    /// </summary>
    private static void ReportBody(string bodyName)
    {
        if (sharedReads == 0 && ownedReads == 0) return;
        UnityEngine.Debug.Log("[QUAMEVIK Shared Scatter Meshes] " + bodyName
            + " shared=" + sharedReads + " owned=" + ownedReads + " uniqueStockMeshes=" + borrowed.Count);
        sharedReads = 0;
        ownedReads = 0;
    }

    /// <summary>
    /// Redirects every Destroy(Object) call in Cleanup as instructions are read. Unlike the other
    /// rewrites, it does not check how many it changed.
    /// </summary>
    private static IEnumerable<CodeInstruction> KeepStockMeshes(IEnumerable<CodeInstruction> source)
    {
        foreach (CodeInstruction instruction in source)
        {
            if (instruction.Calls(Destroy))
                instruction.operand = AccessTools.DeclaredMethod(
                    typeof(ParallaxSharedScatterMeshes), nameof(DestroyOwned));
            yield return instruction;
        }
    }
}

public sealed class QuamevikSharedScatterMeshesBootstrap : UnityEngine.MonoBehaviour
{
    private const string Owner = "quamevik.experimental.parallax-shared-meshes";

    /// <summary>
    /// Opt-in: without the setting at "1", no patch is applied.
    /// </summary>
    private void Awake()
    {
        if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_SHARED_SCATTER_MESHES") != "1") return;
        Harmony harmony = new Harmony(Owner);
        try
        {
            ParallaxSharedScatterMeshes.Install(harmony);
            UnityEngine.Debug.Log("[QUAMEVIK Shared Scatter Meshes] Installed");
        }
        catch (Exception e)
        {
            // Removes only patches made under this owner id, so a failure partway through Install
            // leaves Parallax unpatched.
            harmony.UnpatchAll(Owner);
            UnityEngine.Debug.LogException(e);
        }
    }
}

public sealed class QuamevikStockGasGiantMaterialSlots : UnityEngine.MonoBehaviour
{
    private const string Owner = "quamevik.experimental.jool-material-slots";
    /// <summary>
    /// Running total across all swaps, shown in each log line.
    /// </summary>
    private static int avoidedCopies;

    private void Awake()
    {
        if (ParallaxSettings.Get("QUAMEVIK_STOCK_JOOL_MATERIAL_SLOTS") != "1") return;
        Harmony harmony = new Harmony(Owner);
        try
        {
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(MaterialBasedOnGraphicsSetting), "ApplyMaterials"),
                transpiler: new HarmonyMethod(typeof(QuamevikStockGasGiantMaterialSlots), nameof(UseSharedSlots)));
        }
        catch (Exception e)
        {
            harmony.UnpatchAll(Owner);
            UnityEngine.Debug.LogException(e);
        }
    }

    /// <summary>
    /// Needs exactly one call to Renderer.materials, with no labels or exception blocks on it,
    /// because the new instruction would drop them. The renderer stays on the stack, Ldarg_0 pushes
    /// the component running ApplyMaterials, and GetSlots takes both. It leaves a Material[] where
    /// the getter did.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseSharedSlots(IEnumerable<CodeInstruction> instructions)
    {
        var getMaterials = AccessTools.PropertyGetter(typeof(Renderer), "materials");
        var getSlots = AccessTools.DeclaredMethod(
            typeof(QuamevikStockGasGiantMaterialSlots), nameof(GetSlots));
        List<CodeInstruction> code = instructions.ToList();
        int index = code.FindIndex(instruction => instruction.Calls(getMaterials));
        if (index < 0 || code.Count(instruction => instruction.Calls(getMaterials)) != 1
            || code[index].labels.Count != 0 || code[index].blocks.Count != 0)
        {
            throw new InvalidOperationException("Unexpected stock material swap call site");
        }
        code[index] = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
        code.Insert(index + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, getSlots));
        return code;
    }

    /// <summary>
    /// Renderer.materials gives the renderer its own material copies. Shared materials are returned
    /// only for an object named Jool or Jool(Clone) that has GasGiantMaterialControls, a single
    /// shared material, and a swap that targets slot 0 with a material for the current quality.
    /// </summary>
    private static Material[] GetSlots(MeshRenderer renderer, MaterialBasedOnGraphicsSetting settings)
    {
        string name = renderer.gameObject.name;
        if ((name == "Jool" || name == "Jool(Clone)")
            && renderer.GetComponent<GasGiantMaterialControls>() != null)
        {
            Material[] shared = renderer.sharedMaterials;
            if (shared.Length == 1)
            {
                // TERRAIN_SHADER_QUALITY serves as the tier that HasReplacement compares against.
                int quality = GameSettings.TERRAIN_SHADER_QUALITY;
                foreach (var swap in settings.materialSwaps)
                {
                    if (swap == null || swap.materialToBeSwappedIndex != 0
                        || !HasReplacement(swap, quality)) continue;
                    UnityEngine.Debug.Log("[QUAMEVIK Jool Material Slots] copies avoided="
                        + (++avoidedCopies));
                    return shared;
                }
            }
        }
        // Any case that doesn't match keeps the original behaviour.
        return renderer.materials;
    }

    /// <summary>
    /// Checks tiers from the current quality downwards. For quality 2 with no high material but a
    /// medium one, it returns true and the ultra material is never checked. Quality 0 or below
    /// checks only the low material.
    /// </summary>
    private static bool HasReplacement(MaterialBasedOnGraphicsSetting.MaterialSwapInformation swap, int quality)
    {
        if (quality >= 3 && swap.ultraQualityMaterial != null) return true;
        if (quality >= 2 && swap.highQualityMaterial != null) return true;
        if (quality >= 1 && swap.mediumQualityMaterial != null) return true;
        return swap.lowQualityMaterial != null;
    }
}

/// <summary>
/// Cue chooses a body, repeated WarmOne calls fill staged one item at a time, and Parallax's
/// InitShader and UpdateBiomeIndexMap then take the prepared objects through the Take and TakeBiome
/// prefixes. Finish or Clear destroys whatever was not taken. The static current is the single
/// instance the prefixes consult.
/// </summary>
internal sealed class ParallaxScatterShaderPrewarm
{
    private static ParallaxScatterShaderPrewarm current;

    private string bodyName;
    private Parallax.Scatter[] scatters;
    private UnityEngine.ComputeShader[] staged;
    /// <summary>
    /// Slots 0 to next-1 of staged have been instantiated. consumed counts the slots Take has
    /// handed to a scatter.
    /// </summary>
    private int next;
    private int consumed;
    private double maxMs;
    /// <summary>
    /// -1 means no lost cue is pending. Otherwise it holds the time the destination first went
    /// null.
    /// </summary>
    private float lostCueAt = -1f;
    private readonly System.Func<CBAttributeMapSO, byte[]> readBiomeIndices;
    private CBAttributeMapSO stagedBiomeSource;
    private byte[] stagedBiomeBytes;
    private UnityEngine.Texture2D stagedBiome;
    private bool attemptedBiome;

    /// <summary>
    /// The biome part is set up only when the setting is on and both methods exist.
    /// readBiomeIndices stays null otherwise, which disables every biome step. current is assigned
    /// last, so a throwing patch never publishes the instance.
    /// </summary>
    internal ParallaxScatterShaderPrewarm(HarmonyLib.Harmony harmony)
    {
        System.Reflection.MethodInfo init = HarmonyLib.AccessTools.DeclaredMethod(
            typeof(Parallax.Scatter), "InitShader");
        if (init == null) throw new System.MissingMethodException(
            typeof(Parallax.Scatter).FullName, "InitShader");
        harmony.Patch(init, prefix: new HarmonyLib.HarmonyMethod(
            typeof(ParallaxScatterShaderPrewarm), nameof(Take)));
        if (ParallaxSettings.Get("QUAMEVIK_PARALLAX_SCATTER_BIOME_PREWARM") == "1")
        {
            System.Reflection.MethodInfo reader = HarmonyLib.AccessTools.DeclaredMethod(
                typeof(Parallax.ScatterManager), "GetBiomeIndices");
            System.Reflection.MethodInfo update = HarmonyLib.AccessTools.DeclaredMethod(
                typeof(Parallax.ScatterManager), "UpdateBiomeIndexMap");
            if (reader != null && update != null)
            {
                readBiomeIndices = (System.Func<CBAttributeMapSO, byte[]>)
                    System.Delegate.CreateDelegate(
                        typeof(System.Func<CBAttributeMapSO, byte[]>), reader);
                harmony.Patch(update, prefix: new HarmonyLib.HarmonyMethod(
                    typeof(ParallaxScatterShaderPrewarm), nameof(TakeBiome)));
            }
        }
        current = this;
    }

    internal void Cue(CelestialBody destination)
    {
        string name = destination == null ? null : destination.bodyName;
        if (name == null && staged != null)
        {
            // Loading can reset the transition destination. Keep the warmed body if
            // a superseding reset arrives quickly instead of discarding a usable cache.
            if (lostCueAt < 0f) lostCueAt = UnityEngine.Time.realtimeSinceStartup;
            return;
        }
        // Re-cueing the same body cancels a pending lost cue and keeps its progress.
        if (bodyName == name) { lostCueAt = -1f; return; }
        Clear();
        if (name == null || !Parallax.ConfigLoader.parallaxScatterBodies.TryGetValue(name,
            out Parallax.ParallaxScatterBody body) || body.fastScatters.Length == 0) return;
        bodyName = name;
        scatters = body.fastScatters;
        staged = new UnityEngine.ComputeShader[scatters.Length];
        if (readBiomeIndices != null) stagedBiomeSource = destination.BiomeMap;
    }

    /// <summary>
    /// Each call does one unit of work: the biome texture once, then one shader copy. With four
    /// fast scatters and biome prewarm on, call 1 builds the texture, calls 2 to 5 stage shaders,
    /// and later calls return at once.
    /// </summary>
    internal void WarmOne()
    {
        if (lostCueAt >= 0f)
        {
            // A lost cue is given half a second for the same body to be cued again before the
            // staged work is dropped.
            if (UnityEngine.Time.realtimeSinceStartup - lostCueAt >= 0.5f) Clear();
            return;
        }
        if (staged == null || next >= staged.Length) return;
        if (!attemptedBiome && readBiomeIndices != null && stagedBiomeSource != null)
        {
            attemptedBiome = true;
            WarmBiome();
            return;
        }
        bool knownBundle = Parallax.AssetBundleLoader.parallaxComputeShaders.TryGetValue(
            "TerrainScatters", out UnityEngine.ComputeShader original);
        // Without the TerrainScatters shader, the whole cue is abandoned.
        if (!knownBundle || original == null) { Clear(); return; }
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            // The copy goes into the slot with the same index as its scatter, which lets Take
            // match them by position.
            staged[next] = UnityEngine.Object.Instantiate(original);
            next++;
            maxMs = System.Math.Max(maxMs, (System.Diagnostics.Stopwatch.GetTimestamp() - started)
                * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogWarning("[QUAMEVIK Scatter Shader Prewarm] " + e.GetBaseException().Message);
            Clear();
        }
    }

    private void WarmBiome()
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            int width = stagedBiomeSource.Width;
            int height = stagedBiomeSource.Height;
            stagedBiomeBytes = readBiomeIndices(stagedBiomeSource);
            // R8 uses one byte per texel, so the data must be exactly width times height bytes.
            // The long product avoids int overflow. On a mismatch no texture is made, and
            // TakeBiome later declines.
            if (stagedBiomeBytes == null || (long)width * height != stagedBiomeBytes.Length) return;
            stagedBiome = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.R8,
                false, true);
            stagedBiome.filterMode = UnityEngine.FilterMode.Point;
            stagedBiome.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            stagedBiome.LoadRawTextureData(stagedBiomeBytes);
            // Uploads without building mipmaps and keeps the texture readable.
            stagedBiome.Apply(false, false);
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            UnityEngine.Debug.Log("[QUAMEVIK Scatter Biome Prewarm] " + bodyName
                + " preparedMs=" + ms.ToString("F2"));
        }
        catch (System.Exception e)
        {
            // Destroys a texture left half-built by the failure, so that TakeBiome can't install
            // it.
            UnityEngine.Object.Destroy(stagedBiome);
            stagedBiome = null;
            stagedBiomeBytes = null;
            UnityEngine.Debug.LogWarning("[QUAMEVIK Scatter Biome Prewarm] "
                + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Returning false skips Parallax's own InitShader. Only the already-staged range 0 to next-1
    /// is searched. Nulling the slot hands ownership to the scatter, so Clear won't destroy a
    /// shader that is in use.
    /// </summary>
    private static bool Take(Parallax.Scatter __instance)
    {
        ParallaxScatterShaderPrewarm warmer = current;
        if (warmer == null || warmer.staged == null) return true;
        int index = System.Array.IndexOf(warmer.scatters, __instance, 0, warmer.next);
        if (index < 0 || warmer.staged[index] == null) return true;
        __instance.shader = warmer.staged[index];
        warmer.staged[index] = null;
        warmer.consumed++;
        return false;
    }

    /// <summary>
    /// __0 is the first argument, taken by position. The staged texture is used only when
    /// GetBiomeIndices returns the very same array instance it was built from. A freshly read array
    /// fails ReferenceEquals, and the original method then runs.
    /// </summary>
    private static bool TakeBiome(CBAttributeMapSO __0)
    {
        ParallaxScatterShaderPrewarm warmer = current;
        if (warmer == null || __0 == null || warmer.stagedBiome == null
            || warmer.stagedBiomeSource != __0
            || warmer.stagedBiome.width != __0.Width || warmer.stagedBiome.height != __0.Height
            || !System.Object.ReferenceEquals(warmer.stagedBiomeBytes,
                warmer.readBiomeIndices(__0)))
        {
            return true;
        }
        // The old map is destroyed before it is replaced. Nulling stagedBiome stops Clear from
        // destroying the texture now in use.
        UnityEngine.Object.Destroy(Parallax.ScatterManager.biomeIndexMap);
        Parallax.ScatterManager.biomeIndexMap = warmer.stagedBiome;
        warmer.stagedBiome = null;
        UnityEngine.Debug.Log("[QUAMEVIK Scatter Biome Prewarm] " + warmer.bodyName + " used");
        return false;
    }

    /// <summary>
    /// Called once a body has loaded. It clears only when that body is the one staged, so a later
    /// cue is not thrown away.
    /// </summary>
    internal static void Finish(string loadedBody)
    {
        if (current != null && current.bodyName == loadedBody) current.Clear();
    }

    /// <summary>
    /// Returns at once when nothing is cued, so repeated calls log once. Only staged shaders that
    /// Take never handed out are destroyed.
    /// </summary>
    internal void Clear()
    {
        if (staged == null) return;
        for (int i = 0; i < next; i++) if (staged[i] != null) UnityEngine.Object.Destroy(staged[i]);
        UnityEngine.Debug.Log("[QUAMEVIK Scatter Shader Prewarm] body=" + bodyName + " staged=" + next
            + " consumed=" + consumed + " peakMs=" + maxMs.ToString("F3"));
        staged = null;
        scatters = null;
        bodyName = null;
        next = consumed = 0;
        maxMs = 0.0;
        lostCueAt = -1f;
        UnityEngine.Object.Destroy(stagedBiome);
        stagedBiome = null;
        stagedBiomeSource = null;
        stagedBiomeBytes = null;
        attemptedBiome = false;
    }

    /// <summary>
    /// Also detaches the prefixes from this instance, unless another instance has already replaced
    /// it.
    /// </summary>
    internal void Dispose()
    {
        Clear();
        if (current == this) current = null;
    }
}
