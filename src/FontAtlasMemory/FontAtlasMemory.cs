/*
 * Uses a Harmony postfix on KSPFontAsset.GetFontAsset to shrink large SDF font atlases: each
 * qualifying atlas is re-uploaded as no longer readable, which drops its CPU-side pixel copy, and
 * the memory freed is added to running totals. Install must succeed first. It fails unless
 * GameData holds only the listed folders and no top-level DLLs, and the method exists unpatched.
 * SetEnabled(true) then patches the method and also processes fonts that are already loaded. When
 * verification is on, the atlas's GPU bytes are hashed before and after the release and must
 * match.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

public static class FontAtlasMemory
{
    private const string Owner = "stockoverengineering.static-font-atlas";
    private static Harmony harmony;
    private static bool enabled, verify;
    /// <summary>
    /// Running totals for the log line in SetEnabled; they are never reset, so they keep growing
    /// across enable cycles.
    /// </summary>
    private static long textures, releasedBytes;

    public static string Install()
    {
        var entries = Directory.EnumerateDirectories(Path.Combine(KSPUtil.ApplicationRootPath, "GameData")).Select(Path.GetFileName);
        var stock = new[] {"Squad", "SquadExpansion", "000_Harmony", "KerbalOverEngineering"};
        // Any unlisted folder or any DLL directly in GameData makes Install return an error,
        // leaving harmony null, so SetEnabled then does nothing.
        if (entries.Any(name => !stock.Contains(name, StringComparer.OrdinalIgnoreCase)) ||
            Directory.EnumerateFiles(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "*.dll").Any())
            return "Stock font atlas ownership is not exclusive";
        var create = AccessTools.DeclaredMethod(typeof(KSPFontAsset), "GetFontAsset");
        // A non-null patch info means the method is already patched by some Harmony owner.
        if (create == null || Harmony.GetPatchInfo(create) != null) return "Stock font atlas creation unavailable";
        harmony = new Harmony(Owner);
        verify = Environment.GetEnvironmentVariable("QUAMEVIK_VERIFY_FONT_ATLAS") == "1";
        return "Installed";
    }

    public static void SetEnabled(bool value)
    {
        if (enabled == value || harmony == null) return;
        // Unpatching only stops future conversions; atlases already made unreadable stay that way.
        if (!value) { enabled = false; harmony.UnpatchAll(Owner); return; }
        harmony.Patch(AccessTools.DeclaredMethod(typeof(KSPFontAsset), "GetFontAsset"),
            postfix: new HarmonyMethod(typeof(FontAtlasMemory), nameof(OnFontLoaded)));
        enabled = true;
        // Fonts loaded before patching never reached the postfix, so they are walked here; enabled
        // must already be true or OnFontLoaded returns early.
        foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) OnFontLoaded(font);
        Debug.Log("[QUAMEVIK FontAtlasMemory] atlases=" + textures + " released_bytes=" + releasedBytes);
    }

    private static void OnFontLoaded(TMP_FontAsset __result)
    {
        if (!enabled || __result == null || __result.fontAssetType != TMP_FontAsset.FontAssetTypes.SDF) return;
        var texture = __result.atlas;
        if (texture == null || !texture.isReadable || texture.format != TextureFormat.Alpha8 ||
            texture.width < 2048 || texture.height < 2048 || texture.mipmapCount != 1 ||
            __result.material == null || __result.material.mainTexture != texture) return;
        bool converted = false; byte[] exact = null;
        if (verify)
        {
            exact = Hash(texture, false);
            // If reading in the stored format fails, it retries with RGBA32 conversion and records
            // that, so the after-hash reads the same way.
            if (exact == null) { converted = true; exact = Hash(texture, true); }
            if (exact == null) { Debug.LogError("[QUAMEVIK FontAtlasMemory] GPU readback unavailable for " + texture.name); return; }
        }
        long before = Profiler.GetRuntimeMemorySizeLong(texture);
        // No mip update, and makeNoLongerReadable is true, which discards the CPU copy.
        texture.Apply(false, true);
        if (texture.isReadable) throw new InvalidOperationException("Static atlas remained readable: " + texture.name);
        // If the profiler reports 8 MB before and 4 MB after, 4 MB is counted.
        long freed = before - Profiler.GetRuntimeMemorySizeLong(texture);
        if (verify)
        {
            var after = Hash(texture, converted);
            // A mismatch or failed readback throws before the counters below are updated.
            if (after == null || !exact.SequenceEqual(after)) throw new InvalidOperationException("GPU atlas bytes differed: " + texture.name);
            Debug.Log("[QUAMEVIK FontAtlasMemory] exact GPU bytes: " + texture.name + " saved=" + freed);
        }
        textures++; releasedBytes += freed;
    }

    private static unsafe byte[] Hash(Texture2D texture, bool converted)
    {
        if (!SystemInfo.supportsAsyncGPUReadback) return null;
        var request = converted ? AsyncGPUReadback.Request(texture, 0, TextureFormat.RGBA32, null)
                                : AsyncGPUReadback.Request(texture, 0, null);
        // Blocks the calling thread until the GPU readback finishes.
        request.WaitForCompletion();
        if (request.hasError) return null;
        var data = request.GetData<byte>();
        // Hashes the native buffer through a raw pointer instead of copying it to a managed array.
        using (var stream = new UnmanagedMemoryStream((byte*)Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility
                                                         .GetUnsafeReadOnlyPtr(data), data.Length))
        using (var sha = SHA256.Create()) return sha.ComputeHash(stream);
    }
}
