/*
 * Replaces Parallax's scaled-space textures with prebuilt distant mip textures, so far-away bodies
 * need not keep full-detail terrain loaded. Warm runs on a coroutine: it parses the tab-separated
 * index and reads payloads in batches on worker tasks, checks each payload against its hash, and
 * uploads the textures on the main thread under a per-frame time budget. Harmony patches route
 * Parallax's visibility update through UseStock, keep shadows working for bound bodies, and can
 * defer near-terrain requests that UpdateTerrain reissues later. The static current links the
 * patches to the live instance; the constructor sets it and Dispose clears it, while SceneSwitch
 * resets the per-body state.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using UnityEngine;
using Parallax;
using Parallax.Scaled_System;

internal sealed class ParallaxDistantMips {
    private const string Log = "[QUAMEVIK Distant Mips] ";
    // The stock PQS sphere overlaps Parallax's extruded near terrain.  Keep a
    // wider hysteresis band so velocity or view changes do not reload either
    // representation continuously.
    private const float FullDetailDiameter = 160f;
    /// <summary>
    /// Full detail is kept at 160 px or more and released only at 128 px or less, so a body between
    /// the two keeps whichever representation it already has.
    /// </summary>
    private const float ReturnToDistantDiameter = 128f;
    // Flight scenes may temporarily disable the PQS component of the current
    // main body after an external scene restore.  Do not mistake that reset
    // for a finished terrain load: remember it for a short measured interval.
    private const float ReturnToDistantDelay = 2f;
    /// <summary>
    /// Warm reads eight entries per worker task; 20 entries give batches of 8, 8 and 4.
    /// </summary>
    private const int WarmBatchSize = 8;
    /// <summary>
    /// Once uploads in one frame reach 2 ms, Warm yields before the next texture of the batch.
    /// </summary>
    private const double UploadBudgetMs = 2d;

    /// <summary>
    /// One row of the distant mip index: the texture's layout and sampler settings, the payload's
    /// offset and length in the pack, and its expected hash.
    /// </summary>
    private sealed class MipEntry {
        internal readonly string Path;
        internal readonly int Length;
        private readonly long offset;
        private readonly int width, height, mips, format, color, filter, aniso;
        private readonly int wrapU, wrapV, wrapW;
        private readonly float bias;
        private readonly string hash;
        /// <summary>
        /// A row needs exactly 16 tab-separated fields, parsed with the invariant culture; fields 0
        /// to 14 are used. Any bad field throws, which faults the index task in Warm and stops
        /// warming.
        /// </summary>
        internal MipEntry(string row) {
            string[] f = row.Split('\t');
            if (f.Length != 16) throw new InvalidDataException("Malformed distant mip entry");
            Path = f[0]; width = Number(f[1]); height = Number(f[2]); mips = Number(f[3]);
            format = Number(f[4]); color = Number(f[5]); filter = Number(f[6]); aniso = Number(f[7]);
            bias = float.Parse(f[8], CultureInfo.InvariantCulture);
            wrapU = Number(f[9]); wrapV = Number(f[10]); wrapW = Number(f[11]);
            offset = long.Parse(f[12], CultureInfo.InvariantCulture); Length = Number(f[13]); hash = f[14];
            // Sizes must be 1 to 4096 texels, payloads 1 byte to 32 MiB, and the hash 64 hex
            // characters.
            if (width < 1 || height < 1 || width > 4096 || height > 4096 || mips < 1 || Length < 1 ||
                Length > 33554432 || offset < 0 || hash.Length != 64)
                throw new InvalidDataException("Invalid distant mip dimensions or pack range");
        }
        private static int Number(string text) { return int.Parse(text, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads exactly Length bytes at offset, looping because Stream.Read may return fewer bytes
        /// than asked; a stream that ends early throws with the entry's path.
        /// </summary>
        internal byte[] Read(FileStream stream) {
            stream.Position = offset;
            byte[] payload = new byte[Length];
            int total = 0;
            while (total < Length) {
                int read = stream.Read(payload, total, Length - total);
                if (read == 0) throw new EndOfStreamException(Path);
                total += read;
            }
            Verify(payload);
            return payload;
        }
        internal void Verify(byte[] payload) {
            if (payload.Length != Length) throw new InvalidDataException("Distant mip length differs: " + Path);
            // The digest is turned into hex without dashes and compared ignoring case.
            string actual = BitConverter.ToString(StockScaledTextureSource.ComputeHash(payload)).Replace("-", "");
            if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Distant mip checksum differs: " + Path);
        }
        internal Texture2D Create(byte[] payload) {
            // A stored color value of 0 creates the texture in linear space.
            Texture2D texture = new Texture2D(width, height, (TextureFormat)format, mips, color == 0);
            try {
                texture.name = "QUAMEVIK distant/" + Path;
                texture.filterMode = (FilterMode)filter;
                texture.anisoLevel = aniso;
                texture.mipMapBias = bias;
                texture.wrapModeU = (TextureWrapMode)wrapU;
                texture.wrapModeV = (TextureWrapMode)wrapV;
                texture.wrapModeW = (TextureWrapMode)wrapW;
                texture.LoadRawTextureData(payload);
                // Apply without regenerating mipmaps, since the payload already holds every level,
                // and marks the texture no longer readable, so Unity frees its CPU-side copy.
                texture.Apply(false, true);
                return texture;
            } catch {
                // A texture that failed to load is destroyed before rethrowing, so no half-built
                // texture stays alive.
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }
    }

    private readonly MonoBehaviour host;
    /// <summary>
    /// Uploaded textures keyed by index path, ignoring case; HasAllMips and BindMips look up
    /// material texture paths here.
    /// </summary>
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bodies whose scaled material currently holds distant textures; HasShadowTextures reads this
    /// to keep their shadows.
    /// </summary>
    private readonly HashSet<ParallaxScaledBody> bound = new HashSet<ParallaxScaledBody>();
    /// <summary>
    /// Bodies left to stock Parallax until the next SceneSwitch: a mip is missing, or their terrain
    /// body is shared.
    /// </summary>
    private readonly HashSet<ParallaxScaledBody> unsupported = new HashSet<ParallaxScaledBody>();
    private readonly bool replaceDistantFullDetail = ParallaxSettings.Get("QUAMEVIK_PARALLAX_DOWNGRADE_DISTANT") == "1";
    private readonly bool deferActiveDetail = ParallaxSettings.Get("QUAMEVIK_PARALLAX_ACTIVE_DISTANT") == "1";
    /// <summary>
    /// Real time at which a loaded body first met every return-to-distant condition;
    /// CanReturnToDistant drops the entry whenever a condition fails.
    /// </summary>
    private readonly Dictionary<ParallaxScaledBody, float> belowDetailSince = new Dictionary<ParallaxScaledBody, float>();
    /// <summary>
    /// Frame of the last full-detail release, so at most one body is downgraded per frame.
    /// </summary>
    private int lastDowngradeFrame = -1;
    private Coroutine warming; private bool ready;
    private CelestialBody deferredTerrain;
    private static ParallaxDistantMips current;

    /// <summary>
    /// Throws if the index file or either Parallax entry point is missing, before any patch is
    /// applied. current is set before warming starts, so the patches see this instance while
    /// textures are still loading and fall back to stock until ready.
    /// </summary>
    internal ParallaxDistantMips(MonoBehaviour host, Harmony harmony, string directory) {
        this.host = host;
        string index = Path.Combine(directory, "distant-mips.tsv");
        string pack = Path.Combine(directory, "distant-mips.bin");
        if (!File.Exists(index)) throw new FileNotFoundException("Distant mip index is missing", index);
        MethodInfo visibility = AccessTools.DeclaredMethod(typeof(ScaledOnDemandComponent), "UpdateVisibility");
        MethodInfo shadows = AccessTools.DeclaredMethod(typeof(RaymarchedShadowsRenderer), "RenderShadows");
        if (visibility == null || shadows == null)
            throw new MissingMethodException("Parallax distant binding entry point");
        harmony.Patch(visibility, prefix: new HarmonyMethod(typeof(ParallaxDistantMips), "BeforeVisibility"));
        harmony.Patch(shadows, transpiler: new HarmonyMethod(typeof(ParallaxDistantMips), "KeepDistantShadows"));
        // The terrain-request prefix is installed only when active-body deferral is enabled.
        if (deferActiveDetail) harmony.Patch(
            AccessTools.DeclaredMethod(typeof(Parallax.EventHandler), "RequestLoad"),
            new HarmonyMethod(typeof(ParallaxDistantMips), "BeforeTerrainRequest"));
        current = this;
        warming = host.StartCoroutine(Warm(index, pack));
    }

    /// <summary>
    /// Per-body state does not carry across scenes, so unsupported bodies get another chance after
    /// a switch; uploaded textures are kept.
    /// </summary>
    internal void SceneSwitch() { bound.Clear(); unsupported.Clear(); belowDetailSince.Clear(); deferredTerrain = null; }

    internal void Dispose() {
        // Clearing current first makes every patched method fall back to stock behaviour.
        current = null;
        if (warming != null) host.StopCoroutine(warming);
        foreach (Texture2D texture in textures.Values) UnityEngine.Object.Destroy(texture);
        textures.Clear();
    }

    private IEnumerator Warm(string index, string pack) {
        // Parsing runs on a worker task; the coroutine polls it once per frame rather than
        // blocking the main thread.
        Task<MipEntry[]> load = Task.Run(() => File.ReadAllLines(index).Select(line => new MipEntry(line)).ToArray());
        while (!load.IsCompleted) yield return null;
        if (load.IsFaulted) { UnityEngine.Debug.LogException(load.Exception); yield break; }
        long gpuBytes = 0;
        double peakUploadMs = 0;
        Stopwatch warmWatch = Stopwatch.StartNew();
        Stopwatch sliceWatch = new Stopwatch();
        MipEntry[] entries = load.Result;
        // Each batch is read and verified off the main thread, then uploaded here, because
        // Texture2D must be created on the main thread.
        for (int first = 0; first < entries.Length; first += WarmBatchSize) {
            int count = Math.Min(WarmBatchSize, entries.Length - first);
            Task<byte[][]> read = Task.Run(() => ReadBatch(pack, entries, first, count));
            while (!read.IsCompleted) yield return null;
            if (read.IsFaulted) { UnityEngine.Debug.LogException(read.Exception); yield break; }
            sliceWatch.Restart();
            for (int offset = 0; offset < count; offset++) {
                MipEntry entry = entries[first + offset];
                // A null payload failed verification in ReadBatch, so the body keeps its original
                // texture for that path.
                if (read.Result[offset] == null) continue;
                // Add throws on a path already present, ignoring case, which ends the coroutine
                // before ready is set.
                textures.Add(entry.Path, entry.Create(read.Result[offset]));
                // Dropping the payload reference once it is uploaded lets the buffer be collected
                // before the batch finishes.
                read.Result[offset] = null;
                gpuBytes += entry.Length;
                // The mid-batch yield is skipped after the last texture, because the batch always
                // yields after its loop.
                if (sliceWatch.Elapsed.TotalMilliseconds >= UploadBudgetMs && offset + 1 < count) {
                    peakUploadMs = Math.Max(peakUploadMs, sliceWatch.Elapsed.TotalMilliseconds);
                    yield return null;
                    sliceWatch.Restart();
                }
            }
            peakUploadMs = Math.Max(peakUploadMs, sliceWatch.Elapsed.TotalMilliseconds);
            yield return null;
        }
        // ready stays false if nothing uploaded, so every patch keeps deferring to stock.
        ready = textures.Count > 0;
        warming = null;
        UnityEngine.Debug.Log(Log + "ready textures=" + textures.Count + " bytes=" + gpuBytes
            + " warmMs=" + warmWatch.Elapsed.TotalMilliseconds.ToString("F1")
            + " peakUploadMs=" + peakUploadMs.ToString("F2"));
    }

    /// <summary>
    /// Runs on a worker thread. A payload that fails its length or hash check becomes null with a
    /// warning; a null payload is skipped here and again in Warm.
    /// </summary>
    private static byte[][] ReadBatch(string pack, MipEntry[] entries, int start, int count) {
        byte[][] payloads = QuamevikParallaxRelease.ReadMips(start, count);
        for (int offset = 0; offset < count; offset++) {
            if (payloads[offset] == null) continue;
            try { entries[start + offset].Verify(payloads[offset]); }
            catch (InvalidDataException e) {
                payloads[offset] = null;
                UnityEngine.Debug.LogWarning(Log + e.Message + "; keeping the original texture");
            }
        }
        return payloads;
    }

    /// <summary>
    /// Harmony prefix: returning true runs the stock UpdateVisibility, and false skips it so the
    /// distant textures stay bound.
    /// </summary>
    private static bool BeforeVisibility(ScaledOnDemandComponent __instance) {
        return current == null || current.UseStock(__instance);
    }

    /// <summary>
    /// __0 is the body name and __1 the requester. Only "EventHandler" requests are deferred, so
    /// the "QUAMEVIK" request issued by UpdateTerrain passes straight through and is not deferred again.
    /// </summary>
    private static bool BeforeTerrainRequest(string __0, string __1) {
        ParallaxDistantMips self = current;
        CelestialBody mainBody = FlightGlobals.currentMainBody;
        ScaledCamera scaled = ScaledCamera.Instance;
        // Any failed condition lets the request through: not ready, another requester, not the
        // current main body, too large on screen or too close for the distant mesh, or a body
        // already loaded, loading or missing a mip.
        if (self == null || !self.ready || __1 != "EventHandler" || mainBody == null ||
            mainBody.scaledBody == null || mainBody.bodyName != __0 || scaled == null ||
            scaled.cam == null || !CanUseDistantActiveBody(mainBody,
                DiameterPixels(mainBody, scaled.cam)) ||
            !ConfigLoader.parallaxScaledBodies.TryGetValue(__0, out ParallaxScaledBody body) ||
            body.scaledMaterial == null || body.Loaded || body.IsLoading || !self.HasAllMips(body))
            return true;
        // Remembered so UpdateTerrain can issue the load once the body can no longer stay distant.
        self.deferredTerrain = mainBody;
        UnityEngine.Debug.Log(Log + "distant active body " + __0 + ": terrain request deferred");
        return false;
    }

    /// <summary>
    /// Drops the deferral if the main body changed or the scene left flight. Keeps waiting while
    /// CanUseDistantActiveBody still holds, and otherwise issues the load itself.
    /// </summary>
    internal void UpdateTerrain() {
        if (deferredTerrain == null) return;
        CelestialBody body = deferredTerrain;
        if (body != FlightGlobals.currentMainBody || !HighLogic.LoadedSceneIsFlight) {
            deferredTerrain = null;
            return;
        }
        ScaledCamera scaled = ScaledCamera.Instance;
        if (body.scaledBody != null && scaled != null && scaled.cam != null &&
            CanUseDistantActiveBody(body, DiameterPixels(body, scaled.cam)))
            return;
        deferredTerrain = null;
        UnityEngine.Debug.Log(Log + "near terrain requested " + body.bodyName);
        Parallax.EventHandler.RequestLoad(body.bodyName, "QUAMEVIK");
    }

    /// <summary>
    /// The active body may stay distant only in flight, with the map closed, at 1x warp, under 128
    /// px, and with the active vessel orbiting it well clear of the surface.
    /// </summary>
    private static bool CanUseDistantActiveBody(CelestialBody body, float diameter) {
        if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready || MapView.MapIsEnabled ||
            TimeWarp.CurrentRate != 1f || diameter >= ReturnToDistantDiameter) return false;
        Vessel vessel = FlightGlobals.ActiveVessel;
        if (vessel == null || vessel.mainBody != body) return false;
        // Never replace a PQS mesh with an ellipsoid while the vessel could be
        // suspended over the surface: the actual camera transition, including
        // floating-origin recentring, must still be open.
        double clearance = body.Radius + Math.Max(1000000d, body.Radius * 3d);
        return (vessel.GetWorldPos3D() - body.position).sqrMagnitude >
            clearance * clearance;
    }

    /// <summary>
    /// Returns true to let Parallax's own visibility logic run, and false when this class owns the
    /// body's scaled material for this update.
    /// </summary>
    private bool UseStock(ScaledOnDemandComponent component) {
        ParallaxScaledBody body = component.scaledBody;
        CelestialBody celestial = component.celestialBody;
        if (!ready || body == null || celestial == null || !HighLogic.LoadedSceneIsFlight ||
            body.scaledMaterial == null || ParallaxScaledLoadState.IsReloading(body) ||
            unsupported.Contains(body)) return true;
        // With distant downgrade disabled, a loaded body always stays with stock.
        if (body.Loaded && !replaceDistantFullDetail) { bound.Remove(body); return true; }
        ScaledCamera scaled = ScaledCamera.Instance;
        // The current main body, or any body whose PQS is active, counts as the active main body.
        bool activeMain = celestial == FlightGlobals.currentMainBody ||
            (celestial.pqsController != null && celestial.pqsController.isActive);
        if (body.IsLoading || scaled == null || scaled.cam == null ||
            (activeMain && (!deferActiveDetail || body.Loaded))) {
            // The stock visual component is already the active representation
            // and terrain records the discrete body-height/altitude triggers.
            // Avoid comparing continuous diameters from two owners each frame:
            // that creates an unnecessary Parallax load/unload ping-pong.
            if (replaceDistantFullDetail) belowDetailSince.Remove(body);
            if (body.Loaded) bound.Remove(body);
            return true;
        }
        float diameter = DiameterPixels(celestial, scaled.cam);
        // An active main body stays stock unless CanUseDistantActiveBody allows the distant
        // representation.
        if (activeMain && !CanUseDistantActiveBody(celestial, diameter)) return true;
        if (body.Loaded) {
            bound.Remove(body);
            // A loaded body is only downgraded after CanReturnToDistant has held long enough.
            if (!CanReturnToDistant(body, celestial, diameter)) return true;
            // A body whose terrain body object is also used by another scaled body is marked
            // unsupported and left loaded.
            if (body.terrainBody != null && ConfigLoader.parallaxScaledBodies.Values
                    .Any(other => other != body && ReferenceEquals(other.terrainBody, body.terrainBody))) {
                unsupported.Add(body); belowDetailSince.Remove(body); return true;
            }
            if (!HasAllMips(body)) return true;
            long start = Stopwatch.GetTimestamp();
            // Unload comes before BindMips, so the bound textures are written after the
            // full-detail unload.
            body.Unload();
            BindMips(body, celestial, diameter);
            belowDetailSince.Remove(body);
            lastDowngradeFrame = UnityEngine.Time.frameCount;
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            UnityEngine.Debug.Log(Log + "released full detail " + body.planetName +
                                  " diameterPx=" + diameter.ToString("F1") + " ms=" + ms.ToString("F3"));
            return false;
        }
        // At 160 px or more stock takes over, which loads full detail.
        if (diameter >= FullDetailDiameter) return true;
        // Below Parallax's own load threshold the body is skipped without binding, and dropped
        // from bound.
        if (diameter < ScaledOnDemandComponent.loadScreenSizePixels) { bound.Remove(body); return false; }
        // Textures already bound need no rebinding on later updates.
        if (bound.Contains(body)) return false;
        if (!HasAllMips(body)) return true;
        BindMips(body, celestial, diameter);
        return false;
    }

    /// <summary>
    /// Gives true only after the body has stayed in the return band for ReturnToDistantDelay
    /// seconds of real time. The band runs from Parallax's unload threshold up to 128 px, with the
    /// map closed and no next orbit patch entering this body. The first qualifying call starts the
    /// timer and returns false.
    /// </summary>
    private bool CanReturnToDistant(ParallaxScaledBody body, CelestialBody celestial, float diameter) {
        Vessel vessel = FlightGlobals.ActiveVessel;
        Orbit nextPatch = vessel == null || vessel.orbit == null ? null : vessel.orbit.nextPatch;
        if (!FlightGlobals.ready || MapView.MapIsEnabled || diameter > ReturnToDistantDiameter ||
            diameter < ScaledOnDemandComponent.unloadScreenSizePixels ||
            (nextPatch != null && nextPatch.referenceBody == celestial)) {
            belowDetailSince.Remove(body);
            return false;
        }
        float now = UnityEngine.Time.realtimeSinceStartup;
        float since;
        if (!belowDetailSince.TryGetValue(body, out since)) {
            belowDetailSince.Add(body, now);
            return false;
        }
        // A body first seen at t=10.0 s is released from t=12.0 s on, but not in the frame of
        // another release.
        return now - since >= ReturnToDistantDelay &&
            UnityEngine.Time.frameCount != lastDowngradeFrame;
    }

    /// <summary>
    /// Needs an uploaded texture for every texture path the scaled material uses; the first missing
    /// one marks the body unsupported until the next SceneSwitch.
    /// </summary>
    private bool HasAllMips(ParallaxScaledBody body) {
        foreach (KeyValuePair<string, string> binding in
                 body.scaledMaterialParams.shaderProperties.shaderTextures) {
            if (!textures.ContainsKey(binding.Value)) {
                unsupported.Add(body);
                UnityEngine.Debug.Log(Log + "stock " + body.planetName + " missing=" + binding.Value);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Callers check HasAllMips first, so each lookup here finds its texture.
    /// </summary>
    private void BindMips(ParallaxScaledBody body, CelestialBody celestial, float diameter) {
        Dictionary<string, string> bindings = body.scaledMaterialParams.shaderProperties.shaderTextures;
        foreach (KeyValuePair<string, string> binding in bindings) {
            Texture2D texture = textures[binding.Value];
            body.scaledMaterial.SetTexture(binding.Key, texture);
            // Stock Parallax destroys its inherited ocean shadow material with
            // the full-detail body.  Bind the retained copy to this material,
            // not a Unity destroy-null object.
            if (binding.Key == "_HeightMap" && body.shadowCasterMaterial != null)
                body.shadowCasterMaterial.SetTexture(binding.Key, texture);
        }
        // Ocean bodies get the PQS map ocean color, when a PQS controller exists.
        if (body.scaledMaterialParams.shaderKeywords.Contains("OCEAN") && celestial.pqsController != null)
            body.scaledMaterial.SetColor("_OceanColor", celestial.pqsController.mapOceanColor);
        bound.Add(body);
        UnityEngine.Debug.Log(Log + "bound " + body.planetName + " slots=" + bindings.Count
                              + " diameterPx=" + diameter.ToString("F1"));
    }

    /// <summary>
    /// Projected on-screen diameter of the body's sphere in pixels: radius × screen height /
    /// (tan(fov/2) × tangent length). A radius of 10 scaled units with a tangent length of 100
    /// units, a 1000 px screen and a 90° field of view gives 100 px. A camera inside the sphere
    /// yields infinity, which reaches every threshold.
    /// </summary>
    private static float DiameterPixels(CelestialBody body, Camera camera) {
        float radius = (float)body.Radius * ScaledSpace.InverseScaleFactor;
        float distanceSq = (body.scaledBody.transform.position - camera.transform.position).sqrMagnitude;
        if (distanceSq <= radius * radius) return float.PositiveInfinity;
        return radius * Screen.height /
               (Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f) *
                Mathf.Sqrt(distanceSq - radius * radius));
    }

    /// <summary>
    /// Shadows render for a loaded body, or for one whose distant textures are bound.
    /// </summary>
    private static bool HasShadowTextures(ParallaxScaledBody body) {
        return body.Loaded || (current != null && current.bound.Contains(body));
    }

    /// <summary>
    /// Replaces the renderer's single Loaded check with HasShadowTextures. The body reference
    /// already on the stack becomes the static method's argument, so the opcode changes to Call.
    /// Any other number of matches throws, so the patch fails instead of guessing.
    /// </summary>
    private static IEnumerable<CodeInstruction> KeepDistantShadows(IEnumerable<CodeInstruction> input) {
        MethodInfo getter = AccessTools.PropertyGetter(typeof(ParallaxScaledBody), "Loaded");
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(ParallaxDistantMips), "HasShadowTextures");
        List<CodeInstruction> instructions = input.ToList();
        CodeInstruction[] targets = instructions.Where(instruction => instruction.Calls(getter)).ToArray();
        if (targets.Length != 1) throw new InvalidOperationException("Unexpected Parallax shadow load check");
        targets[0].opcode = OpCodes.Call;
        targets[0].operand = replacement;
        return instructions;
    }
}
