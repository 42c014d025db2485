/*
 * Loads a native Direct3D 11 texture-cache library at startup, prepares it through one of several
 * exported entry points chosen from environment variables and installed GameData folders, and then
 * drives it on the render thread through GL.IssuePluginEvent with small integer event codes. Awake
 * does all setup and destroys the component on an unsupported platform, a blacklist hit or any
 * exception. Once set up, the object survives scene loads. EnterScene sends a trim once on the
 * configured scene, and Report and TrimAfterFirstFrame poll the native stats array until the slot
 * they watch leaves Pending. An optional orbit subsystem, owned by the instance held in the static
 * orbitCache, prefetches textures of an upcoming sphere-of-influence body and queues textures of
 * departed, no-longer-rendered bodies for retirement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Quamevik.Menu;
using UnityEngine;

/// <summary>
/// KSP creates this immediately at startup and only once, so Awake runs before any game scene
/// loads.
/// </summary>
[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class StockTextureCacheBootstrap : MonoBehaviour
{
    /// <summary>
    /// Value the native reads leave in a slot whose result is not ready yet; the polling loops wait
    /// while a slot equals it.
    /// </summary>
    const int Pending = -0x7ffffff6;
    /// <summary>
    /// Number of ints the native stats call fills; Report logs indices 0–19 and 24–26 and
    /// TrimAfterFirstFrame reads 20–23, so it must stay at least 27, and it also sets the
    /// marshalled buffer size in ReadStats.
    /// </summary>
    const int StatsLength = 27;
    const string LogPrefix = "[QUAMEVIK TextureCache] ";

    /// <summary>
    /// Render-thread callback pointer from the library; OnDestroy uses a non-zero value as the sign
    /// that setup got far enough to register the scene handler.
    /// </summary>
    IntPtr renderEvent;
    ReadStats readStats;
    /// <summary>
    /// trimming latches true at the first matching scene so the trim is sent only once; the rest
    /// are switches fixed in Awake, each later trim switch requiring the one before it.
    /// </summary>
    bool trimming, prepareAtMenu, rehomeFonts, trimDriver, trimAtFirstFlight, trimRestoredTextures;
    /// <summary>
    /// Static so PrepareOrbitDestination works without an instance reference; null whenever the
    /// orbit subsystem is stopped or was never started.
    /// </summary>
    static StockTextureCacheBootstrap orbitCache;
    /// <summary>
    /// Orbit delegates, bound in StartOrbitTextureCache and null unless that ran.
    /// </summary>
    QueueOrbit queueOrbit;
    CancelOrbit cancelOrbit;
    ReadOrbit readOrbit;
    PrefetchOrbit prefetchOrbit;
    /// <summary>
    /// Bodies the active vessel has left, waiting to be retired once they stop being rendered; each
    /// body appears at most once.
    /// </summary>
    readonly List<CelestialBody> departed = new List<CelestialBody>();
    /// <summary>
    /// Last body prefetched, so the half-second watcher prefetches a destination only once; cleared
    /// on every SOI change.
    /// </summary>
    CelestialBody lastPredictedBody;

    /// <summary>
    /// Win32 loader calls used to bind the native library by full path and look up its exports by
    /// name.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern IntPtr LoadLibraryW(string path);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// Wraps a named export in a delegate of type T; a missing export throws
    /// MissingMethodException, which Awake's catch turns into a warning and self-destruction.
    /// </summary>
    static T Export<T>(IntPtr module, string name) where T : class
    {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new MissingMethodException(name);
        return (T)(object)Marshal.GetDelegateForFunctionPointer(address, typeof(T));
    }

    /// <summary>
    /// Only an unset variable yields the default; exactly "1" is true and any other set value,
    /// including "true" or empty, is false.
    /// </summary>
    static bool Enabled(string variable, bool defaultValue)
    {
        string value = Environment.GetEnvironmentVariable(variable);
        return value != null ? value == "1" : defaultValue;
    }

    static string FindBlacklistedMod(string gameData, string blacklist)
    {
        return null;
    }

    /// <summary>
    /// Bit flags so several detected folders combine; Stock is the empty set.
    /// </summary>
    [Flags]
    enum AssetProfiles : int
    {
        Stock = 0,
        Community = 1 << 0,
        Waterfall = 1 << 1,
        ExactParallax = 1 << 2
    }

    /// <summary>
    /// ORs in one flag per folder found under GameData; the exact-parallax flag also needs
    /// allowParallax, so an empty GameData yields Stock.
    /// </summary>
    static AssetProfiles SelectAssetProfiles(string gameData, bool allowParallax)
    {
        AssetProfiles profiles = AssetProfiles.Stock;
        if (Directory.Exists(Path.Combine(gameData, "KSPCommunityFixes")))
            profiles |= AssetProfiles.Community;
        if (allowParallax && Directory.Exists(Path.Combine(gameData, "ParallaxContinued")))
            profiles |= AssetProfiles.ExactParallax;
        if (Directory.Exists(Path.Combine(gameData, "Waterfall")))
            profiles |= AssetProfiles.Waterfall;
        return profiles;
    }

    void Awake()
    {
        // With the startup option off, the component is disarmed and catalog files cleaned up
        // without loading the native library.
        if (!StartupOptions.Enabled("loading"))
        {
            StartupOptions.Disarm(this);
            RalnotraStockTextureCatalogAdmission.Cleanup();
            return;
        }

        // Every Enabled switch below defaults to packagedLibrary, so with a library path set in
        // the environment each feature must be turned on with "1".
        string explicitLibrary = Environment.GetEnvironmentVariable("QUAMEVIK_NATIVE_TEXTURE_CACHE_LIBRARY");
        bool packagedLibrary = string.IsNullOrEmpty(explicitLibrary);
        string library = explicitLibrary;
        if (packagedLibrary) library = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalOverEngineering/PluginData/QuamevikTextureCacheD3D11.dll");
        try
        {
            prepareAtMenu = Enabled("QUAMEVIK_CACHE_PREPARE_AT_MENU", packagedLibrary);
            rehomeFonts = Enabled("QUAMEVIK_CACHE_REHOME_FONTS", packagedLibrary);
            // Example: QUAMEVIK_CACHE_PREPARE_AT_MENU=0 makes trimDriver, trimAtFirstFlight and
            // trimRestoredTextures false whatever their own variables say.
            trimDriver = prepareAtMenu && Enabled("QUAMEVIK_CACHE_TRIM_DRIVER", packagedLibrary);
            trimAtFirstFlight = trimDriver && Enabled("QUAMEVIK_CACHE_TRIM_FIRST_FLIGHT", packagedLibrary);
            trimRestoredTextures = trimAtFirstFlight && Enabled("QUAMEVIK_CACHE_RETRIM_TEXTURES", packagedLibrary);
            // Any platform other than 64-bit Windows with a D3D11 device ends setup here, before
            // the library is loaded.
            if (Application.platform != RuntimePlatform.WindowsPlayer || IntPtr.Size != 8 || SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
            {
                Debug.Log(LogPrefix + "The texture cache requires Windows x64 and Direct3D 11.");
                Destroy(this);
                return;
            }

            string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
            string modPrefix = Path.Combine(gameData, "KerbalOverEngineering", "PluginData");
            string blacklist = Path.Combine(modPrefix, "texture-cache-blacklist.txt");
            string disabledMod = null;
            // Blacklist read errors are logged and treated as no match, so setup continues.
            try { disabledMod = FindBlacklistedMod(gameData, blacklist); }
            catch (IOException exception) { Debug.LogWarning(LogPrefix + "Blacklist read failed: " + exception.Message); }
            catch (UnauthorizedAccessException exception) { Debug.LogWarning(LogPrefix + "Blacklist read failed: " + exception.Message); }
            if (disabledMod != null)
            {
                Debug.Log(LogPrefix + "Cache disabled by blacklist entry: " + disabledMod);
                Destroy(this);
                return;
            }

            // The parallax folder only counts when QUAMEVIK_CACHE_PARALLAX_EXACT is "1".
            AssetProfiles assetProfiles = SelectAssetProfiles(gameData, Enabled("QUAMEVIK_CACHE_PARALLAX_EXACT", false));
            bool communityProfile = (assetProfiles & AssetProfiles.Community) != 0;
            bool exactParallaxProfile = (assetProfiles & AssetProfiles.ExactParallax) != 0;
            bool waterfallProfile = (assetProfiles & AssetProfiles.Waterfall) != 0;
            bool exactStockCatalog = false;
            bool diagnosticStockCatalog = false;
            // The community profile turns off only font rehoming.
            if (communityProfile)
            {
                rehomeFonts = false;
            }
            // The exact-parallax profile overrides the switches read above, turning off font
            // rehoming and every trim stage.
            if (exactParallaxProfile)
            {
                rehomeFonts = false;
                trimDriver = false;
                trimAtFirstFlight = false;
                trimRestoredTextures = false;
            }
            if (communityProfile) Debug.Log(LogPrefix + "KSPCF detected; using the native texture cache.");
            if (exactParallaxProfile) Debug.Log(LogPrefix + "Parallax stack detected; exact stock catalog admission enabled.");
            if (waterfallProfile)
                Debug.Log(LogPrefix + (exactStockCatalog
                    ? "Waterfall detected; exact stock texture catalog enabled."
                    : "Waterfall detected; standard stock texture cache enabled."));
            if (diagnosticStockCatalog) Debug.Log(LogPrefix + "Stock diagnostic; exact stock texture catalog enabled.");

            // A zero handle becomes DllNotFoundException and aborts setup through the catch below.
            IntPtr module = LoadLibraryW(Path.GetFullPath(library));
            if (module == IntPtr.Zero) throw new DllNotFoundException(library);
            string workerCatalog = RalnotraStockTextureCatalogAdmission.CatalogPath(Path.GetDirectoryName(library), "stock-render-texture-catalog.tsv");
            // A fresh GUID gives each run its own temp archive path.
            string diskArchive = Path.Combine(Path.GetTempPath(), "quamevik-mips-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool useWorkerCatalog = Enabled("QUAMEVIK_CACHE_WORKER_ASSETS", packagedLibrary);
            // Unlike the other switches this has no packaged default; only "1" enables it.
            bool verifyBootExact = Environment.GetEnvironmentVariable("QUAMEVIK_CACHE_BOOT_ASSETS") == "1";
            readStats = Export<ReadStats>(module, "QuamevikReadStockTextureCache");
            // The export is called once for the callback pointer, which every later
            // GL.IssuePluginEvent reuses.
            renderEvent = Export<RenderCallback>(module, "QuamevikStockTextureCacheEvent")();
            if (renderEvent == IntPtr.Zero) throw new InvalidOperationException("Missing texture-cache render event.");

            // A tiny linear RGBA32 texture, made non-readable by Apply(false, true), supplies a
            // native D3D11 handle for the prepare call; the finally destroys it whether or not
            // preparation succeeds.
            Texture2D driverToken = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
            IntPtr driverHandle;
            try
            {
                driverToken.Apply(false, true);
                driverHandle = driverToken.GetNativeTexturePtr();
                // Prepare variants are tried in priority order: exact catalog, boot verification,
                // worker catalog, then plain; ThrowExceptionForHR turns a failing HRESULT into an
                // exception.
                if (exactParallaxProfile || exactStockCatalog || diagnosticStockCatalog)
                {
                    string workerAssets = RalnotraStockTextureCatalogAdmission.CatalogPath(Path.GetDirectoryName(library), "stock-worker-texture-catalog.tsv");
                    Marshal.ThrowExceptionForHR(Export<PrepareWorkers>(module, "QuamevikPrepareExactStockTextureCache")(driverHandle, workerCatalog, diskArchive, workerAssets));
                }
                else if (verifyBootExact)
                {
                    Marshal.ThrowExceptionForHR(Export<VerifyBoot>(module, "QuamevikVerifyBootTextureCache")(driverHandle));
                }
                else if (useWorkerCatalog)
                {
                    string workerAssets = RalnotraStockTextureCatalogAdmission.CatalogPath(Path.GetDirectoryName(library), "stock-worker-texture-catalog.tsv");
                    Marshal.ThrowExceptionForHR(Export<PrepareWorkers>(module, "QuamevikPrepareStockTextureCacheWithWorkerCatalog")(driverHandle, workerCatalog, diskArchive, workerAssets));
                }
                else
                {
                    Marshal.ThrowExceptionForHR(Export<Prepare>(module, "QuamevikPrepareStockTextureCache")(driverHandle, workerCatalog, diskArchive));
                }
                // Event 0 is queued right after a successful prepare and before the token texture
                // is destroyed.
                GL.IssuePluginEvent(renderEvent, 0);
            }
            finally { Destroy(driverToken); }

            // Kept across scene loads so the handlers registered next stay alive.
            DontDestroyOnLoad(gameObject);
            GameEvents.onGameSceneLoadRequested.Add(EnterScene);
            if (trimAtFirstFlight) GameEvents.onFlightReady.Add(FirstFlight);
            if (Enabled("QUAMEVIK_ORBIT_TEXTURE_RETRIM", packagedLibrary)) StartOrbitTextureCache(module);
            // Install status is polled every frame until slot 0 leaves Pending.
            StartCoroutine(Report(false));
        }
        catch (Exception exception)
        {
            // OnDestroy then unregisters whatever handlers were added before the failure.
            Debug.LogWarning(LogPrefix + exception.Message);
            Destroy(this);
        }
        finally
        {
            // Catalog cleanup runs on every exit from setup, including the early returns.
            RalnotraStockTextureCatalogAdmission.Cleanup();
        }
    }

    void EnterScene(GameScenes scene)
    {
        // The owner of the orbit subsystem sends event 6 on every scene change once trimming has
        // begun.
        if (orbitCache == this && trimming) GL.IssuePluginEvent(renderEvent, 6);
        // The target is the main menu when prepareAtMenu is set, else the flight scene.
        bool sceneMatches = scene == (prepareAtMenu ? GameScenes.MAINMENU : GameScenes.FLIGHT);
        if (!sceneMatches || trimming) return;
        trimming = true;
        if (rehomeFonts)
        {
            // Font rehoming errors are logged but do not stop the trim.
            try { StockFontTextureRehome.Apply(); }
            catch (Exception exception) { Debug.LogWarning(LogPrefix + "Font storage: " + exception.Message); }
        }
        GL.IssuePluginEvent(renderEvent, trimDriver ? 2 : 1);
        StartCoroutine(Report(true));
    }

    /// <summary>
    /// Polls until the slot for this phase (0 for install, 1 for trim) leaves Pending and then logs
    /// one summary line; a negative readStats return ends polling without a log.
    /// </summary>
    IEnumerator Report(bool trimmed)
    {
        int[] stats = new int[StatsLength];
        WaitForSecondsRealtime retryDelay = trimmed ? new WaitForSecondsRealtime(.1f) : null;
        while (readStats(stats, StatsLength) >= 0)
        {
            // Any value other than Pending, including an error code, counts as finished and is
            // logged.
            if (stats[trimmed ? 1 : 0] != Pending)
            {
                Debug.Log(LogPrefix + "install=" + stats[0] + " trim=" + stats[1] +
                    " admitted=" + stats[2] + " released=" + stats[3] +
                    " deferred=" + stats[4] + " calls=" + stats[5] +
                    " supported=" + stats[6] + " renderer=" + stats[7] +
                    " shapes=" + stats[8] + " digests=" + stats[9] +
                    " unknown_routes=" + stats[10] + " create_error=" + stats[11] +
                    " route_tables=" + stats[12] + " snapshot_ms=" + stats[13] +
                    " worker_matches=" + stats[14] + " worker_admitted=" + stats[15] +
                    " alpha_released=" + stats[16] + " driver_trim=" + stats[17] +
                    " driver_trim_before_mib=" + stats[18] + " driver_trim_after_mib=" + stats[19] +
                    " boot_matches=" + stats[24] + " boot_admitted=" + stats[25] +
                    " blocked_thread_uses=" + stats[26]);
                break;
            }
            // Install polling retries each frame; trim polling waits 0.1 s of real time,
            // unaffected by time scale.
            if (!trimmed) yield return null;
            else
            {
                // A failed install (negative but not Pending) means the trim can never finish, so
                // polling stops.
                if (stats[0] < 0 && stats[0] != Pending) break;
                yield return retryDelay;
                if (readStats(stats, StatsLength) < 0) break;
                // If install succeeded (0) and the trim is still Pending, the trim event is
                // resent, so it repeats about every 0.1 s until the native side answers.
                if (stats[0] == 0 && stats[1] == Pending) GL.IssuePluginEvent(renderEvent, trimDriver ? 2 : 1);
            }
        }
    }

    /// <summary>
    /// Unregistering first means only the first flight-ready event starts this.
    /// </summary>
    void FirstFlight()
    {
        GameEvents.onFlightReady.Remove(FirstFlight);
        StartCoroutine(TrimAfterFirstFrame());
    }

    /// <summary>
    /// After the first flight frame ends, waits for the menu trim in slot 1; only a result of 0
    /// lets it send event 4 or 3 once and then poll slot 20 for the flight trim result.
    /// </summary>
    IEnumerator TrimAfterFirstFrame()
    {
        yield return new WaitForEndOfFrame();
        int[] stats = new int[StatsLength];
        bool requested = false;
        while (readStats(stats, StatsLength) >= 0)
        {
            if (stats[0] < 0 && stats[0] != Pending) break;
            // Menu trim still running: check again next frame.
            if (stats[1] == Pending) { yield return null; continue; }
            // A non-zero menu trim result means no flight trim is sent.
            if (stats[1] != 0) break;
            if (!requested)
            {
                GL.IssuePluginEvent(renderEvent, trimRestoredTextures ? 4 : 3);
                requested = true;
            }
            else if (stats[20] != Pending)
            {
                Debug.Log(LogPrefix + "flight_driver_trim=" + stats[20] +
                    " trim_before_mib=" + stats[21] + " trim_after_mib=" + stats[22] +
                    " reevicted=" + stats[23]);
                break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// StopOrbitTextureCache returns at once for an instance that never owned the orbit subsystem.
    /// </summary>
    void OnDestroy()
    {
        if (renderEvent != IntPtr.Zero)
            GameEvents.onGameSceneLoadRequested.Remove(EnterScene);
        if (trimAtFirstFlight)
            GameEvents.onFlightReady.Remove(FirstFlight);
        StopOrbitTextureCache();
    }

    /// <summary>
    /// All four exports are bound before orbitCache is claimed, so a missing one throws out of
    /// Awake without leaving a half-bound static owner.
    /// </summary>
    void StartOrbitTextureCache(IntPtr module)
    {
        queueOrbit = Export<QueueOrbit>(module, "QuamevikQueueOrbitTextureRetirement");
        cancelOrbit = Export<CancelOrbit>(module, "QuamevikCancelOrbitTextureRetirement");
        readOrbit = Export<ReadOrbit>(module, "QuamevikReadOrbitTextureRetirement");
        prefetchOrbit = Export<PrefetchOrbit>(module, "QuamevikPrefetchOrbitTextures");
        orbitCache = this;
        GameEvents.onVesselSOIChanged.Add(OnTextureSOIChanged);
        StartCoroutine(WatchOrbitTextures());
        Debug.Log("[QUAMEVIK OrbitTexture] enabled");
    }

    /// <summary>
    /// Only the owner clears the static, unhooks the SOI handler and cancels native retirement.
    /// </summary>
    void StopOrbitTextureCache()
    {
        if (orbitCache != this) return;
        orbitCache = null;
        GameEvents.onVesselSOIChanged.Remove(OnTextureSOIChanged);
        cancelOrbit();
    }

    /// <summary>
    /// Tracks only the active vessel's real transfers: the entered body leaves departed so it is
    /// not retired while present, and the old body is appended once. Example: Kerbin to Mun gives
    /// [Kerbin], then Mun back to Kerbin gives [Mun].
    /// </summary>
    void OnTextureSOIChanged(GameEvents.HostedFromToAction<Vessel, CelestialBody> change)
    {
        if (change.host != FlightGlobals.ActiveVessel || change.from == null || change.from == change.to) return;
        lastPredictedBody = null;
        departed.Remove(change.to);
        if (!departed.Contains(change.from)) departed.Add(change.from);
    }

    /// <summary>
    /// A body counts as rendered if it is the current main body, its PQS is active, or any enabled
    /// renderer under its active scaled object is visible to some camera.
    /// </summary>
    static bool BodyIsRendered(CelestialBody body)
    {
        if (body == FlightGlobals.currentMainBody || (body.pqsController != null && body.pqsController.isActive)) return true;
        if (body.scaledBody != null && body.scaledBody.activeInHierarchy)
            foreach (Renderer renderer in body.scaledBody.GetComponentsInChildren<Renderer>())
                if (renderer.enabled && renderer.isVisible) return true;
        return false;
    }

    /// <summary>
    /// Collects every Texture2D bound to the material's texture properties; shaderless materials
    /// and non-2D textures are skipped.
    /// </summary>
    static void AddMaterialTextures(Material material, HashSet<Texture2D> output)
    {
        if (material == null || material.shader == null) return;
        foreach (string property in material.GetTexturePropertyNames())
        {
            Texture2D texture = material.GetTexture(property) as Texture2D;
            if (texture != null) output.Add(texture);
        }
    }

    /// <summary>
    /// Gathers textures from all six PQS material slots and every renderer under the scaled body,
    /// inactive ones included; the set drops textures shared across slots.
    /// </summary>
    static HashSet<Texture2D> BodyTextures(CelestialBody body)
    {
        HashSet<Texture2D> output = new HashSet<Texture2D>();
        PQS pqs = body.pqsController;
        if (pqs != null)
        {
            AddMaterialTextures(pqs.surfaceMaterial, output);
            AddMaterialTextures(pqs.fallbackMaterial, output);
            AddMaterialTextures(pqs.lowQualitySurfaceMaterial, output);
            AddMaterialTextures(pqs.mediumQualitySurfaceMaterial, output);
            AddMaterialTextures(pqs.highQualitySurfaceMaterial, output);
            AddMaterialTextures(pqs.ultraQualitySurfaceMaterial, output);
        }
        if (body.scaledBody != null)
            foreach (Renderer renderer in body.scaledBody.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials) AddMaterialTextures(material, output);
        return output;
    }

    /// <summary>
    /// Drops zero handles and duplicates; the array order follows the hash set and is not
    /// meaningful.
    /// </summary>
    static IntPtr[] NativePointers(HashSet<Texture2D> textures)
    {
        HashSet<IntPtr> output = new HashSet<IntPtr>();
        foreach (Texture2D texture in textures)
        {
            IntPtr handle = texture.GetNativeTexturePtr();
            if (handle != IntPtr.Zero) output.Add(handle);
        }
        IntPtr[] result = new IntPtr[output.Count];
        output.CopyTo(result);
        return result;
    }

    /// <summary>
    /// A repeat call for the same body does nothing until an SOI change clears lastPredictedBody,
    /// and with no running orbit cache nothing happens at all. Errors are logged, not thrown.
    /// </summary>
    public static void PrepareOrbitDestination(CelestialBody body)
    {
        if (orbitCache == null || body == null || orbitCache.lastPredictedBody == body) return;
        orbitCache.lastPredictedBody = body;
        try
        {
            IntPtr[] candidates = NativePointers(BodyTextures(body));
            ulong prepared = orbitCache.prefetchOrbit(candidates, (uint)candidates.Length);
            Debug.Log("[QUAMEVIK OrbitTexture] destination=" + body.bodyName + " prefetch_bytes=" + prepared);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[QUAMEVIK OrbitTexture] prefetch: " + exception.Message);
        }
    }

    /// <summary>
    /// Subtracts every other body's textures so shared textures are never retired; once the set is
    /// empty the remaining bodies are skipped.
    /// </summary>
    static IntPtr[] RetireCandidates(CelestialBody body)
    {
        HashSet<Texture2D> candidates = BodyTextures(body);
        foreach (CelestialBody current in FlightGlobals.Bodies)
        {
            if (current == body || candidates.Count == 0) continue;
            candidates.ExceptWith(BodyTextures(current));
        }
        return NativePointers(candidates);
    }

    /// <summary>
    /// Every 0.5 s of real time in flight, prefetches the next patch's body when the SOI change is
    /// at most 10 s away, then retires at most one departed body that is no longer rendered.
    /// </summary>
    IEnumerator WatchOrbitTextures()
    {
        WaitForSecondsRealtime delay = new WaitForSecondsRealtime(.5f);
        WaitForEndOfFrame frameEnd = new WaitForEndOfFrame();
        while (true)
        {
            yield return delay;
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ready && FlightGlobals.ActiveVessel != null)
            {
                Orbit orbit = FlightGlobals.ActiveVessel.orbit;
                if (orbit != null && orbit.nextPatch != null &&
                    orbit.nextPatch.referenceBody != orbit.referenceBody)
                {
                    // Example: EndUT 1000 at time 992 gives 8 s, inside the window; a negative
                    // value means the patch end has passed, so nothing is prefetched.
                    double remainingSeconds = orbit.EndUT - Planetarium.GetUniversalTime();
                    if (remainingSeconds >= 0 && remainingSeconds <= 10)
                        PrepareOrbitDestination(orbit.nextPatch.referenceBody);
                }
                CelestialBody body = departed.Find(candidate => candidate != null && !BodyIsRendered(candidate));
                if (body != null)
                {
                    // Removed before any work, so a failure or empty result is not retried; only
                    // status 1 below re-adds it.
                    departed.Remove(body);
                    IntPtr[] candidates;
                    try { candidates = RetireCandidates(body); }
                    catch (Exception exception) { Debug.LogWarning("[QUAMEVIK OrbitTexture] retirement: " + exception.Message); continue; }
                    if (candidates.Length == 0)
                    {
                        Debug.Log("[QUAMEVIK OrbitTexture] departure=" + body.bodyName + " requested=0");
                        continue;
                    }
                    // A non-zero queue status skips polling for this body.
                    int queued = queueOrbit(candidates, (uint)candidates.Length);
                    if (queued != 0)
                    {
                        Debug.LogWarning("[QUAMEVIK OrbitTexture] queue_status=" + queued + " departure=" + body.bodyName);
                        continue;
                    }
                    int status;
                    uint eligible, released;
                    ulong backing;
                    // Each pass waits for frame end, cancels if flight was left or the body is
                    // rendered again, sends event 5, then reads the status on the next frame,
                    // repeating while it is Pending.
                    do
                    {
                        yield return frameEnd;
                        if (!HighLogic.LoadedSceneIsFlight || BodyIsRendered(body)) cancelOrbit();
                        GL.IssuePluginEvent(renderEvent, 5);
                        yield return null;
                        status = readOrbit(out eligible, out released, out backing);
                    }
                    while (status == Pending);
                    Debug.Log("[QUAMEVIK OrbitTexture] departure=" + body.bodyName +
                        " requested=" + candidates.Length + " eligible=" + eligible +
                        " released=" + released + " backing_bytes=" + backing + " status=" + status);
                    GL.IssuePluginEvent(renderEvent, 6);
                    // Status 1 puts the body back for another pass unless it is now the main body
                    // or already listed.
                    if (status == 1 && body != FlightGlobals.currentMainBody && !departed.Contains(body))
                        departed.Add(body);
                }
            }
        }
    }

    /// <summary>
    /// Cdecl native signatures; string parameters are marshalled as UTF-16.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int Prepare(IntPtr texture, string catalog, string archive);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    delegate int PrepareWorkers(IntPtr texture, string catalog, string archive, string workerCatalog);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int VerifyBoot(IntPtr texture);

    /// <summary>
    /// A negative return ends every stats polling loop.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int ReadStats([Out, MarshalAs(UnmanagedType.LPArray, SizeConst = StatsLength)] int[] stats, uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr RenderCallback();

    /// <summary>
    /// The array is copied to native code only; count carries its length.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int QueueOrbit([In] IntPtr[] textures, uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void CancelOrbit();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int ReadOrbit(out uint eligible, out uint released, out ulong bytes);

    /// <summary>
    /// Returns the byte count that PrepareOrbitDestination logs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong PrefetchOrbit([In] IntPtr[] textures, uint count);
}
