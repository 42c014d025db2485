/*
 * Frees the CPU-side copy of stock TextMeshPro SDF font atlases, but only for atlases whose name,
 * size and raw pixel digest match a line in a plugin manifest. Start reads the manifest, gathers
 * candidate atlases and hands them to ReleaseBacking one per frame. ReleaseBacking hashes the
 * pixels through Hash, calls Apply to drop the readable copy and returns the profiler's size drop.
 * Environment variables enable timing logs and a before-and-after GPU readback comparison through
 * ReadGpu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class VerifiedFontAtlasMemory : MonoBehaviour
{
    private const string Log = "[RALNOTRA Fonts] ";
    /// <summary>
    /// Provider handle for BCryptHash; Hash uses it with no secret and a 32-byte output.
    /// </summary>
    private static readonly IntPtr Sha256Provider = new IntPtr(0x41);

    [DllImport("bcrypt.dll", EntryPoint = "BCryptHash", ExactSpelling = true)]
    private static extern unsafe int BCryptHash(
        IntPtr provider, IntPtr secret, int secretLength,
        void* input, int inputLength, byte[] output, int outputLength);

    private IEnumerator Start()
    {
        // Hashing goes through bcrypt.dll, so only Windows players with the loading option
        // proceed.
        if (!Quamevik.Menu.StartupOptions.Enabled("loading") || Application.platform != RuntimePlatform.WindowsPlayer)
            yield break;

        // Two levels up from the assembly: for 0_QuamevikSettings/Scripts/x.dll the manifest is
        // 0_QuamevikSettings/PluginData/font-atlases.tsv.
        var root = Path.GetDirectoryName(Path.GetDirectoryName(
            typeof(VerifiedFontAtlasMemory).Assembly.Location));
        var manifest = Path.Combine(root, "PluginData", "font-atlases.tsv");
        if (!File.Exists(manifest)) yield break;
        var signatures = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var line in File.ReadAllLines(manifest))
        {
            var fields = line.Split('\t');
            // Kept lines are name, width, height and hex digest; other field counts are skipped
            // and a repeated name keeps its last line.
            if (fields.Length == 4) signatures[fields[0]] = fields;
        }

        // Only SDF fonts whose material samples their own atlas qualify; Distinct stops a shared
        // atlas being processed twice.
        var atlases = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
            .Where(font => font != null &&
                           font.fontAssetType == TMP_FontAsset.FontAssetTypes.SDF &&
                           font.atlas != null &&
                           font.material != null &&
                           font.material.mainTexture == font.atlas)
            .Select(font => font.atlas).Distinct().ToArray();
        // Verifying implies measuring, so a parity check is always logged with timings.
        bool verifyGpu = Environment.GetEnvironmentVariable("RALNOTRA_VERIFY_STOCK_FONT") == "1";
        bool measure = verifyGpu ||
                       Environment.GetEnvironmentVariable("RALNOTRA_MEASURE_STOCK_FONT") == "1";
        long released = 0;
        foreach (var atlas in atlases)
        {
            // For example, a 1024x1024 atlas listed as 512 wide is left alone, as are
            // non-readable, multi-level or non-Alpha8 atlases.
            if (atlas == null || !atlas.isReadable || atlas.format != TextureFormat.Alpha8 ||
                atlas.mipmapCount != 1 || !signatures.TryGetValue(atlas.name, out var signature) ||
                signature[1] != atlas.width.ToString() || signature[2] != atlas.height.ToString())
                continue;
            released += ReleaseBacking(atlas, signature[3], verifyGpu, measure);
            // Spreads hashing and upload across frames.
            yield return null;
        }
        if (released > 0)
            Debug.Log(Log + "Released " + released + " bytes from verified stock font atlases.");
    }

    /// <summary>
    /// Returns bytes freed, or 0 on digest mismatch or any failure; failures other than a missing
    /// bcrypt entry point are logged.
    /// </summary>
    private static unsafe long ReleaseBacking(
        Texture2D atlas, string signature, bool verify, bool measure)
    {
        try
        {
            var pixels = atlas.GetRawTextureData<byte>();
            var hashStarted = Stopwatch.GetTimestamp();
            var hash = Hash(NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(pixels), pixels.Length);
            var hashEnded = Stopwatch.GetTimestamp();
            // Hex without dashes compared ignoring case, so the manifest may use either case.
            if (hash == null || !string.Equals(signature, BitConverter.ToString(hash).Replace("-", ""),
                    StringComparison.OrdinalIgnoreCase)) return 0;
            byte[] before = null;
            if (verify)
            {
                before = ReadGpu(atlas);
                if (before == null) throw new InvalidOperationException("The atlas GPU bytes are unavailable.");
            }
            long beforeBytes = Profiler.GetRuntimeMemorySizeLong(atlas);
            var applyStarted = Stopwatch.GetTimestamp();
            // Apply(false, true) uploads without rebuilding mipmaps and marks the texture
            // non-readable, letting Unity drop the CPU copy.
            atlas.Apply(false, true);
            var applyEnded = Stopwatch.GetTimestamp();
            if (atlas.isReadable) throw new InvalidOperationException("The CPU backing remains readable.");
            if (verify)
            {
                var after = ReadGpu(atlas);
                // Compares digests of the two readbacks, since ReadGpu returns a digest rather
                // than pixels.
                if (after == null || !before.SequenceEqual(after))
                    throw new InvalidOperationException("The GPU atlas content differs.");
            }
            long freed = beforeBytes - Profiler.GetRuntimeMemorySizeLong(atlas);
            if (measure)
                Debug.Log(Log + atlas.name + " released " + freed + " bytes. GPU parity checked=" +
                          verify + " hashMs=" + ElapsedMs(hashStarted, hashEnded)
                          .ToString("F2", CultureInfo.InvariantCulture) + " applyMs=" +
                          ElapsedMs(applyStarted, applyEnded).ToString("F2",
                              CultureInfo.InvariantCulture));
            return freed;
        }
        catch (EntryPointNotFoundException)
        {
            return 0;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(Log + atlas.name + ": " + exception);
            return 0;
        }
    }

    private static unsafe byte[] ReadGpu(Texture2D atlas)
    {
        if (!SystemInfo.supportsAsyncGPUReadback) return null;
        // Reads mip 0 converted to RGBA32 and blocks until it completes.
        var request = AsyncGPUReadback.Request(atlas, 0, TextureFormat.RGBA32);
        request.WaitForCompletion();
        if (request.hasError) return null;
        var data = request.GetData<byte>();
        return Hash(NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(data), data.Length);
    }

    private static unsafe byte[] Hash(void* input, int length)
    {
        var output = new byte[32];
        // A nonzero status yields null, which callers treat as a mismatch or unavailable data.
        return BCryptHash(Sha256Provider, IntPtr.Zero, 0, input, length,
                          output, output.Length) == 0 ? output : null;
    }

    private static double ElapsedMs(long start, long end)
    {
        // For example, 25,000 ticks at a frequency of 10,000,000 gives 2.5 ms.
        return (end - start) * 1000.0 / Stopwatch.Frequency;
    }
}
