/*
 * Gives a fixed set of cloud textures a natively built replacement for their GPU storage after
 * they finish loading. Awake patches Utils.TextureConverter.DDSToTexture with a Harmony prefix and
 * postfix, and may also patch a Restore method. Publish and FollowReadableRestore pass each new
 * catalog texture to Enqueue, which records a weakly held route and queues a Retile coroutine for
 * ProcessQueue to run one at a time. Retile drives a native job through Request, Submit and
 * Status, swaps the texture with BindCheckedTexture and keeps the job in resident. ReleaseUnused
 * later releases any job whose texture is gone or has been rebound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Created as soon as the game starts, and only once; Awake decides whether the instance survives.
/// </summary>
[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class CloudTileMemory : MonoBehaviour {
    private const string Log = "[RALNOTRA Cloud Tiles] ";
    /// <summary>
    /// Keys are GameData-relative paths without the ".dds" extension, matched case-insensitively;
    /// values name the ringmap files. For example, GameData/SPVE/PluginData/ringcoverage1.dds gives
    /// the key "SPVE/PluginData/ringcoverage1", the name "ringcoverage1" and the baseline
    /// Clouds/ringcoverage1.ringmap.
    /// </summary>
    private static readonly Dictionary<string, string> Catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        ["SPVE/PluginData/Supercell/Tornado-type"] = "Tornado-type",
        ["SPVE/PluginData/Supercell/Tornado-type2"] = "Tornado-type2",
        ["SPVE/PluginData/ringcoverage1"] = "ringcoverage1",
        ["SPVE/PluginData/ringcoverage2"] = "ringcoverage2",
        ["SPVE/PluginData/Supercell/Tornado-flow"] = "Tornado-flow",
        ["SPVE/PluginData/Supercell/Supercell_Flank_Coverage"] = "Supercell_Flank_Coverage",
        ["SPVE/PluginData/Supercell/Supercell_2D"] = "Supercell_2D",
        ["SPVE/PluginData/Supercell/Supercell_Flank_Type"] = "Supercell_Flank_Type",
        ["SPVE/PluginData/Duna_dustDevil_Coverage"] = "Duna_dustDevil_Coverage",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/LightningSheet1"] = "LightningSheet1",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/Laythe/pyro/normals"] = "Laythe-pyro-normals",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/Laythe/pyro/scaled"] = "Laythe-pyro-scaled",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/Laythe/pyro/type"] = "Laythe-pyro-type",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/Laythe/pyro/coverage"] = "Laythe-pyro-coverage",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/Duna/DunaDuststormBigCloudType"] = "DunaDuststormBigCloudType",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/Duna/DunaDuststormBigCoverage"] = "DunaDuststormBigCoverage",
        ["StockVolumetricClouds/Clouds/Textures/PluginData/Kerbin/top/type"] = "Kerbin-top-type"
    };
    /// <summary>
    /// A texture now bound to a native replacement: Job stays unreleased while Allocation may still
    /// be in use, and Revision holds the texture's updateCount at binding so ReleaseUnused can
    /// notice later changes.
    /// </summary>
    private sealed class Shared {
        internal Texture2D Texture;
        internal IntPtr Job;
        internal IntPtr Allocation;
        internal uint Revision;
    }
    private sealed class Route {
        internal string Name;
        internal string File;
    }
    /// <summary>
    /// The weak reference keeps the routes map from holding textures alive, and TryGetRoute
    /// compares it with the texture so a reused instance ID is not taken for the old texture.
    /// </summary>
    private sealed class RoutedTexture {
        internal WeakReference Owner;
        internal Route Data;
    }
    /// <summary>
    /// Set only once Awake has patched everything; the static patch methods return early while it
    /// is null.
    /// </summary>
    private static CloudTileMemory instance;
    private readonly List<Shared> resident = new List<Shared>();
    private readonly Queue<IEnumerator> waiting = new Queue<IEnumerator>();
    private readonly Dictionary<int, RoutedTexture> routes = new Dictionary<int, RoutedTexture>();
    /// <summary>
    /// Scratch list, because the routes dictionary cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<int> expiredRoutes = new List<int>();
    /// <summary>
    /// True while ProcessQueue runs, so Enqueue starts at most one runner at a time.
    /// </summary>
    private bool processing;
    private PlanetRingMemory.NativeTiles native;
    private string directory;
    private string gameData;
    private bool diagnose;

    /// <summary>
    /// Keeps the component only when the startup option is on, the renderer is Direct3D 11 and the
    /// game is the Windows player; otherwise it destroys itself and patches nothing.
    /// </summary>
    private void Awake() {
        if (!Quamevik.Menu.StartupOptions.Enabled("eve-render-texture-backing") ||
            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11 ||
            Application.platform != RuntimePlatform.WindowsPlayer) {
            Destroy(this);
            return;
        }
        var harmony = new Harmony("ralnotra.resource-cloud-tiles");
        try {
            // The location check keeps any other assembly that happens to be named Utils from
            // being patched.
            var utils = Array.Find(AppDomain.CurrentDomain.GetAssemblies(),
                delegate(Assembly candidate) {
                    return candidate.GetName().Name == "Utils" &&
                        candidate.Location.Replace('\\', '/').IndexOf("/EnvironmentalVisualEnhancements/", StringComparison.OrdinalIgnoreCase) >= 0;
                });
            var converter = utils == null ? null : utils.GetType("Utils.TextureConverter", false);
            var parameters = new[] { typeof(GameDatabase.TextureInfo), typeof(bool), typeof(Vector2), typeof(string), typeof(bool) };
            var target = converter == null ? null : AccessTools.DeclaredMethod(converter, "DDSToTexture", parameters, null);
            if (target == null || target.ReturnType != typeof(void) ||
                target.DeclaringType.Assembly.Location.Replace('\\', '/').IndexOf("/EnvironmentalVisualEnhancements/", StringComparison.OrdinalIgnoreCase) < 0) {
                Destroy(this);
                return;
            }
            // Normalised to forward slashes with exactly one trailing slash, so Publish can strip
            // it from file paths as a plain prefix.
            gameData = Path.GetFullPath(Path.Combine(KSPUtil.ApplicationRootPath, "GameData")).Replace('\\', '/').TrimEnd('/') + "/";
            directory = Path.Combine(gameData, "KerbalOverEngineering", "PluginData", "RingTiles");
            native = new PlanetRingMemory.NativeTiles(Path.Combine(directory, "RALNOTRA.SharedTextureTiles.dll.bin"));
            // Before records the texture held before the call, so Publish can tell whether the
            // call produced a new object.
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(CloudTileMemory), "Before"),
                postfix: new HarmonyMethod(typeof(CloudTileMemory), "Publish"));
            // Optional: if Restore is absent or its signature differs, only textures coming from
            // DDSToTexture are followed.
            var restore = typeof(Quamevik.Menu.StartupOptions).Assembly.GetType("Quamevik.Menu.CloudCompressedBacking", false);
            var conversion = restore == null ? null :
                AccessTools.DeclaredMethod(restore, "Restore", new[] { typeof(Texture2D) }, null);
            if (conversion != null && conversion.ReturnType == typeof(Texture2D)) {
                harmony.Patch(conversion,
                    postfix: new HarmonyMethod(typeof(CloudTileMemory), "FollowReadableRestore"));
            }
            instance = this;
            diagnose = Environment.GetEnvironmentVariable("RALNOTRA_MEASURE_CLOUD_TILES") == "1";
            DontDestroyOnLoad(gameObject);
            // Runs for the lifetime of the component, which survives scene loads.
            StartCoroutine(ReleaseUnused());
            if (diagnose) {
                Debug.Log(Log + "Found the EVE DDS factory.");
                StartCoroutine(CheckReadableTexture());
            }
        } catch (Exception error) {
            // Removes every patch this Harmony id applied, so a failure partway through leaves
            // nothing half-installed.
            harmony.UnpatchAll(harmony.Id);
            Debug.LogWarning(Log + error.Message);
            Destroy(this);
        }
    }

    /// <summary>
    /// Harmony prefix; __0 is the first argument, and __state carries the texture present before
    /// the call to the postfix.
    /// </summary>
    private static void Before(GameDatabase.TextureInfo __0, out Texture2D __state) {
        __state = __0 == null ? null : __0.texture;
    }

    /// <summary>
    /// Harmony postfix that queues a texture only when its file lies under GameData, ends in ".dds"
    /// and is in Catalog.
    /// </summary>
    private static void Publish(GameDatabase.TextureInfo __0, Texture2D __state) {
        if (instance == null || __0 == null || __0.file == null) {
            return;
        }
        var absolute = __0.file.fullPath.Replace('\\', '/');
        if (!absolute.StartsWith(instance.gameData, StringComparison.OrdinalIgnoreCase) ||
            !absolute.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)) {
            return;
        }
        // Drops the GameData prefix and the four characters of ".dds":
        // "C:/KSP/GameData/SPVE/PluginData/ringcoverage1.dds" becomes
        // "SPVE/PluginData/ringcoverage1".
        var relative = absolute.Substring(instance.gameData.Length, absolute.Length - instance.gameData.Length - 4);
        string name;
        if (!Catalog.TryGetValue(relative, out name)) {
            return;
        }
        var texture = __0.texture;
        // Skipped when there is no texture, when the call left the same object in place, or when
        // the texture streams its mipmaps.
        if (texture == null || ReferenceEquals(__state, texture) || texture.streamingMipmaps) {
            if (instance.diagnose && texture != null) {
                Debug.Log(Log + name + " kept: readable=" + texture.isReadable + ", streaming=" + texture.streamingMipmaps +
                    ", same object=" + ReferenceEquals(__state, texture));
            }
            return;
        }
        instance.Enqueue(texture, new Route { Name = name, File = absolute });
    }

    /// <summary>
    /// When Restore returns a texture for one that already has a route, the returned texture is
    /// given the same route and retiled as well.
    /// </summary>
    private static void FollowReadableRestore(Texture2D __0, Texture2D __result) {
        if (instance == null || __0 == null || __result == null) {
            return;
        }
        Route route;
        if (instance.TryGetRoute(__0.GetInstanceID(), __0, out route)) {
            instance.Enqueue(__result, route);
        }
    }

    /// <summary>
    /// A texture already routed under its own ID is ignored, so repeated calls do not queue the
    /// same work twice.
    /// </summary>
    private void Enqueue(Texture2D texture, Route route) {
        Route existing;
        int id = texture.GetInstanceID();
        if (TryGetRoute(id, texture, out existing)) {
            return;
        }
        routes[id] = new RoutedTexture { Owner = new WeakReference(texture), Data = route };
        waiting.Enqueue(Retile(texture, route.Name, route.File));
        if (!processing) {
            StartCoroutine(ProcessQueue());
        }
    }

    /// <summary>
    /// Succeeds only when the ID is present and the weak reference still points at this very
    /// object.
    /// </summary>
    private bool TryGetRoute(int id, object texture, out Route route) {
        RoutedTexture entry;
        if (routes.TryGetValue(id, out entry) && ReferenceEquals(entry.Owner.Target, texture)) {
            route = entry.Data;
            return true;
        }
        route = null;
        return false;
    }

    private void RetireExpiredRoutes() {
        foreach (var entry in routes) {
            // The cast makes the comparison use Unity's null check, which also treats destroyed
            // textures as null, not just collected ones.
            if (((Texture2D)entry.Value.Owner.Target) == null) {
                expiredRoutes.Add(entry.Key);
            }
        }
        foreach (var id in expiredRoutes) {
            routes.Remove(id);
        }
        expiredRoutes.Clear();
    }

    /// <summary>
    /// Yielding each IEnumerator runs it as a nested coroutine to completion before the next one
    /// starts; work enqueued meanwhile is picked up by the same loop.
    /// </summary>
    private IEnumerator ProcessQueue() {
        processing = true;
        try {
            while (waiting.Count != 0) {
                yield return waiting.Dequeue();
            }
        } finally {
            // Cleared in finally so a later Enqueue can start a new runner.
            processing = false;
        }
    }

    /// <summary>
    /// Waits for the end of the frame, then prefers a generated ringmap tied to the file's size and
    /// write time over the baseline. For example, a 1048576-byte file gives
    /// Generated/ringcoverage1-1048576-&lt;ticks&gt;.ringmap.
    /// </summary>
    private IEnumerator Retile(Texture2D image, string name, string file) {
        yield return new WaitForEndOfFrame();
        if (image == null || !File.Exists(file)) {
            yield break;
        }
        var source = new FileInfo(file);
        var baseline = Path.Combine(directory, "Clouds", name + ".ringmap");
        var generated = Path.Combine(directory, "Generated", name + "-" + source.Length + "-" + source.LastWriteTimeUtc.Ticks + ".ringmap");
        var candidate = File.Exists(generated) ? generated : baseline;
        // At most two attempts: the first with the chosen ringmap, the second with an empty
        // candidate (set at the bottom of the loop); a failure is logged only on the second.
        for (var attempt = 0; attempt < 2 && image != null; attempt++) {
            var original = image.GetNativeTexturePtr();
            var job = native.Request(original, candidate, generated);
            if (job == IntPtr.Zero) {
                yield break;
            }
            var adopted = false;
            try {
                native.Submit(job, 0);
                // Each attempt gets 15 seconds of real time; on timeout the loop exits, the
                // finally block releases the job, and the next attempt begins.
                var deadline = Time.realtimeSinceStartup + 15f;
                while (image != null && Time.realtimeSinceStartup < deadline) {
                    yield return new WaitForEndOfFrame();
                    int hr, before, after; IntPtr replacement;
                    var state = native.Status(job, out hr, out before, out after, out replacement);
                    if (state < 0) {
                        if (attempt != 0) {
                            Debug.LogWarning(Log + name + " retained original tiles, HRESULT=0x" + hr.ToString("X8"));
                        }
                        break;
                    }
                    // These states are answered with Submit(job, 1); state 2 means a replacement
                    // is ready to bind.
                    if (state == 1 || state == 3 || state == 5 || state == 6) {
                        native.Submit(job, 1);
                    }
                    if (state == 2) {
                        // Gives up if the texture was destroyed or its native pointer changed
                        // since the request, or if binding failed the checks; the finally block
                        // then releases the job.
                        if (image == null || image.GetNativeTexturePtr() != original || !BindCheckedTexture(image, original, replacement, name)) {
                            yield break;
                        }
                        resident.Add(new Shared { Texture = image, Job = job, Allocation = replacement, Revision = image.updateCount });
                        adopted = true;
                        Debug.Log(Log + name + " GPU texture identical, tiles " + before + " -> " + after);
                        yield break;
                    }
                }
            } finally {
                // The job is released unless it has been handed to resident, which then owns it.
                if (!adopted) {
                    native.Release(job);
                }
            }
            candidate = string.Empty;
        }
    }

    /// <summary>
    /// Swaps in the replacement and keeps it only if the native pointer took, readability is
    /// unchanged and, with diagnostics on a readable texture, the SHA-256 of the CPU bytes is
    /// unchanged; otherwise it rebinds the original.
    /// </summary>
    private bool BindCheckedTexture(Texture2D image, IntPtr original, IntPtr replacement, string name) {
        var readable = image.isReadable;
        var digest = diagnose && readable ? Digest(image) : null;
        // The extra reference keeps the original resource alive across the swap and a possible
        // rollback.
        Marshal.AddRef(original);
        try {
            image.UpdateExternalTexture(replacement);
            var bound = image.GetNativeTexturePtr() == replacement && image.isReadable == readable &&
                (digest == null || System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(digest, Digest(image)));
            if (!bound) {
                image.UpdateExternalTexture(original);
            }
            if (diagnose) {
                Debug.Log(Log + name + " runtime CPU backing preserved=" + (bound && digest != null) +
                    ", readable=" + image.isReadable);
            }
            return bound;
        } finally {
            Marshal.Release(original);
        }
    }

    private static byte[] Digest(Texture2D texture) {
        using (var hash = SHA256.Create()) {
            return hash.ComputeHash(texture.GetRawTextureData());
        }
    }

    /// <summary>
    /// Diagnostic probe: builds a 1024x512 BC4 texture, which at 8 bytes per 4x4 block takes
    /// 1024*512/2 = 262144 bytes, fills the first two bytes of each block with fixed values, then
    /// checks whether its CPU bytes survive the swap.
    /// </summary>
    private IEnumerator CheckReadableTexture() {
        yield return new WaitForEndOfFrame();
        var image = new Texture2D(1024, 512, TextureFormat.BC4, false, true);
        var pixels = new byte[1024 * 512 / 2];
        for (var index = 0; index < pixels.Length; index += 8) {
            pixels[index] = 122;
            pixels[index + 1] = 25;
        }
        image.LoadRawTextureData(pixels);
        image.Apply(false, false);
        var original = image.GetNativeTexturePtr();
        // Taken before the request and released in finally, even when Request returns no job.
        Marshal.AddRef(original);
        var job = native.Request(original, string.Empty,
            Path.Combine(directory, "Generated", "diagnostic-readable-bc4.ringmap"));
        try {
            if (job == IntPtr.Zero) {
                yield break;
            }
            native.Submit(job, 0);
            var deadline = Time.realtimeSinceStartup + 15f;
            int hr, before, after;
            IntPtr replacement;
            while (Time.realtimeSinceStartup < deadline) {
                yield return new WaitForEndOfFrame();
                var status = native.Status(job, out hr, out before, out after, out replacement);
                if (status < 0) {
                    Debug.LogWarning(Log + "Readable texture probe HRESULT=0x" + hr.ToString("X8"));
                    yield break;
                }
                if (status == 1 || status == 3 || status == 5 || status == 6) {
                    native.Submit(job, 1);
                }
                if (status == 2) {
                    image.UpdateExternalTexture(replacement);
                    var updated = image.GetNativeTexturePtr() == replacement;
                    var kept = image.isReadable ? image.GetRawTextureData() : null;
                    var identical = kept != null && System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(pixels, kept);
                    Debug.Log(Log + "Readable texture probe updated=" + updated +
                        ", readable=" + image.isReadable + ", CPU bytes identical=" + identical);
                    yield break;
                }
            }
        } finally {
            if (job != IntPtr.Zero) {
                native.Release(job);
            }
            Marshal.Release(original);
            // The probe texture is destroyed on every exit path, including timeout.
            Destroy(image);
        }
    }

    /// <summary>
    /// Every 10 seconds it drops expired routes, then walks resident backwards so RemoveAt does not
    /// skip entries.
    /// </summary>
    private IEnumerator ReleaseUnused() {
        for (;;) {
            yield return new WaitForSecondsRealtime(10f);
            RetireExpiredRoutes();
            for (var index = resident.Count - 1; index >= 0; index--) {
                var entry = resident[index];
                if (entry.Texture != null) {
                    var updates = entry.Texture.updateCount;
                    // Unchanged updateCount keeps the entry; a changed count with the pointer
                    // still on the allocation only refreshes Revision.
                    if (updates == entry.Revision) {
                        continue;
                    }
                    if (entry.Texture.GetNativeTexturePtr() == entry.Allocation) {
                        entry.Revision = updates;
                        continue;
                    }
                }
                // Reached when the texture was destroyed or now points elsewhere, so the native
                // job is released and the entry removed.
                if (resident[index].Job != IntPtr.Zero) {
                    native.Release(resident[index].Job);
                }
                resident.RemoveAt(index);
            }
        }
    }
}
