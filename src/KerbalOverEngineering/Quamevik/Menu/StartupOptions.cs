/*
 * Decides at startup which optional features run. A fixed list of option keys with built-in
 * defaults is overlaid by a key = value settings file, which is read once into a static table that
 * Enabled answers from. Installed-assembly checks and reflection probes report whether each
 * companion integration can work, and EnabledModules filters a tab-separated manifest by those
 * options. Two single-shot startup addons load external payload assemblies. One starts a memory
 * profile after platform and version checks; the other binds a runtime payload and patches the
 * aerodynamic section's vector normalisation through Harmony, checking the call sites first and
 * removing its patches on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Quamevik.Menu
{
    public static class StartupOptions
    {
        public const string FireflyEffects = "firefly-effects";
        public const string ParallaxMemory = "parallax-memory";
        public const string WaterfallEffects = "waterfall-effects";
        public const string PlanetShineLighting = "planetshine-lighting";
        internal const string FreeIvaRenderers = "freeiva-renderer-visits";
        internal const string FreeIvaHatches = "freeiva-hatch-refresh";
        internal const string CameraToolbar = "cameratools-toolbar-lifetime";
        internal const string WetTrees = "eve-wet-trees";
        internal const string HorizonSeam = "scatterer-horizon-seam";
        internal const string DeferredSsrCleanup = "deferred-ssr-cleanup";
        internal const string EveMappedDds = "eve-mapped-dds";
        internal const string ScattererShadowLifetime = "scatterer-shadow-lifetime";
        internal const string ScattererScreenCopyReuse = "scatterer-screen-copy-reuse";
        internal const string EveCurveBake = "eve-curve-bake";
        internal const string EveIntersectionSort = "eve-intersection-sort";
        internal const string EveOverlapMemo = "eve-overlap-memo";
        internal const string EveTextureLookup = "eve-texture-lookup";
        internal const string EveRenderLayerOrder = "eve-render-layer-order";
        internal const string ScattererMotionMatrices = "scatterer-motion-matrices";
        internal const string EveMaterialMatrices = "eve-material-matrices";
        internal const string EveAxisRotation = "eve-axis-rotation";
        internal const string EveTargetLifetime = "eve-target-lifetime";
        internal const string EveAlphaNames = "eve-alpha-names";
        internal const string EveRenderTextureBacking = "eve-render-texture-backing";
        internal const string EveParticleCommandBuffers = "eve-particle-command-buffers";
        internal const string EveParticleFieldCleanup = "eve-particle-field-cleanup";
        internal const string ScattererRendererValidity = "scatterer-renderer-validity";
        internal const string PqsTangentNormals = "pqs-tangent-normals";
        /// <summary>
        /// Every key the settings file can hold and Save writes, in this order. Read builds its
        /// table from this list only, so Enabled throws KeyNotFoundException for any key absent
        /// here.
        /// </summary>
        internal static readonly string[] Keys =
        {
            "physics", "parts", "rendering", "loading", "terrain", "portraits",
            "save-load", "community-loading", "community-textures",
            "far-aerodynamics", "far-geometry", "far-integration", "far-textures",
            "Firefly.ZeroStrengthGate", "Firefly.DepthLighting",
            "Firefly.GlobalCommandDedup", "Firefly.AtomicCalls",
            "Firefly.DepthBudget", "Firefly.NativeDepth",
            "firefly-effects", "parallax-memory", "waterfall-effects",
            "planetshine-lighting",
            "eve-wet-trees",
            "scatterer-horizon-seam", "deferred-ssr-cleanup", "eve-mapped-dds",
            "eve-curve-bake", "scatterer-motion-matrices",
            "eve-target-lifetime", "eve-alpha-names", "eve-render-texture-backing",
            "freeiva-renderer-visits", "freeiva-hatch-refresh",
            "cameratools-toolbar-lifetime",
        };
        /// <summary>
        /// Built on each access from DataDirectory, so it can change only if that field does.
        /// </summary>
        private static string ConfigFile =>
            Path.Combine(DataDirectory, "options.cfg");
        /// <summary>
        /// This is the parent of the directory holding this assembly, plus PluginData. For example,
        /// an assembly at /a/Mod/Plugins/X.dll gives /a/Mod/PluginData.
        /// </summary>
        internal static readonly string DataDirectory = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(
            StartupOptions).Assembly.Location)), "PluginData");
        /// <summary>
        /// Static initialisers run in textual order, so DataDirectory and Keys are set before Read
        /// runs here; moving this line above them would make ConfigFile combine a null path. The
        /// table is filled once and Save never updates it, so saved changes apply only on the next
        /// load.
        /// </summary>
        private static readonly Dictionary<string, bool> Running = Read();
        /// <summary>
        /// The same name is used to check the payload exists on disk and as the replacement module
        /// file in EnabledModules.
        /// </summary>
        private const string FarDragCube = "DragCubeFarDirect.dll.bin";

        /// <summary>
        /// These properties rescan the loaded assemblies on every access rather than caching, so a
        /// result can change once more assemblies load.
        /// </summary>
        public static bool CommunityInstalled => AssemblyInstalled("KSPCommunityFixes");
        public static bool FarInstalled =>
            AssemblyInstalled("FerramAerospaceResearch");
        public static bool FireflyInstalled =>
            AssemblyInstalled("Firefly");
        public static bool ParallaxInstalled =>
            AssemblyInstalled("ParallaxContinued");
        public static bool WaterfallInstalled =>
            AssemblyInstalled("Waterfall");
        internal static bool PlanetShineInstalled =>
            AssemblyInstalled("PlanetShine");
        internal static bool FireflyPortInstalled =>
            AssemblyInstalled("StockOverEngineering.Firefly");

        internal static bool WaterfallPortInstalled {
            get {
                // A successful BindWaterfall settles it. Otherwise an assembly of that name counts
                // only if it lacks the compatibility type and its runtime type has a non-public
                // static EffectsEnabled field.
                if (FlightModCompatibility.WaterfallAvailable) return true;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().
                    FirstOrDefault(candidate =>
                        candidate.GetName().Name ==
                        "WaterfallMaterialBatchRuntime");
                if (assembly == null) return false;
                var runtime = assembly.GetType(
                    "WaterfallWork.MaterialBatchRuntime", false);
                return assembly.GetType(
                        "WaterfallWork.WaterfallCompatibility", false) == null &&
                    runtime != null && runtime.GetField("EffectsEnabled",
                        BindingFlags.NonPublic | BindingFlags.Static) != null;
            }
        }

        /// <summary>
        /// Mirrors the flag BindFar sets, which is true only after that method's checks passed or
        /// its performance-options type was found.
        /// </summary>
        internal static bool FarPhysicsSupported => FlightModCompatibility.FarAvailable;
        /// <summary>
        /// Needs both the assembly to be loaded and the drag-cube payload to be present under
        /// PluginData/Payloads.
        /// </summary>
        internal static bool FarIntegrationSupported =>
            FarInstalled && File.Exists(Path.Combine(DataDirectory,
                "Payloads", FarDragCube));

        internal static bool FarVoxelPoolSupported {
            get {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().
                    FirstOrDefault(candidate => candidate.GetName().Name ==
                        "StockOverEngineering.FarVoxelPool");
                if (assembly == null) return false;
                var bootstrap = assembly.GetType(
                    "Quamevik.FarVoxelPool.Bootstrap");
                // Reads the payload's static Available property by reflection; the cast requires
                // that property to return bool.
                return bootstrap != null && (bool)bootstrap.GetProperty(
                    "Available").GetValue(null, null);
            }
        }

        internal static bool FarTexturesSupported {
            get {
                // Both the community and aerodynamics assemblies must be loaded before the
                // admission assembly is consulted.
                if (!CommunityInstalled || !FarInstalled) return false;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().
                    FirstOrDefault(candidate => candidate.GetName().Name ==
                        "QuamevikFarTextureAdmission");
                if (assembly == null) return false;
                var type = assembly.GetType(
                    "Quamevik.FarTextureCache.AssetAdmission");
                var method = type.GetMethod("IsSupported",
                    new[] { typeof(string) });
                // Passes the directory two levels above DataDirectory as a full path. For example,
                // /a/Mod/PluginData gives /a.
                return method != null && (bool)method.Invoke(null,
                    new object[] { Path.GetFullPath(Path.Combine(DataDirectory,
                        "../..")) });
            }
        }

        /// <summary>
        /// Matches simple assembly names ignoring case, so "firefly" and "Firefly" count the same.
        /// </summary>
        internal static bool AssemblyInstalled(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
            {
                return string.Equals(assembly.GetName().Name, name,
                    StringComparison.OrdinalIgnoreCase);
            });

        public static bool Enabled(string key)
        {
            // This alias resolves to the community texture option when that assembly is loaded,
            // and to the general loading option otherwise.
            if (key == "texture-route") {
                key = CommunityInstalled ? "community-textures" : "loading";
            }
            return Running[key];
        }

        public static void Disarm(MonoBehaviour addon)
        {
            // Unity defers Destroy to the end of the frame, so the addon is disabled first to stop
            // its update callbacks in the meantime.
            addon.enabled = false;
            UnityEngine.Object.Destroy(addon);
        }

        internal static Dictionary<string, bool> Read()
        {
            // Each listed key defaults to on except the named exclusions and any key starting with
            // "Firefly.". For example, "physics" starts true, while "firefly-effects" and
            // "Firefly.AtomicCalls" start false.
            var defaults = Keys.ToDictionary(key => key,
                key => key != FireflyEffects &&
                    key != DeferredSsrCleanup &&
                    key != EveMappedDds && key != ScattererShadowLifetime &&
                    key != ScattererScreenCopyReuse && key != EveCurveBake &&
                    key != EveIntersectionSort && key != EveOverlapMemo &&
                    key != EveTextureLookup && key != EveRenderLayerOrder &&
                    key != ScattererMotionMatrices &&
                    key != EveMaterialMatrices && key != EveAxisRotation &&
                    key != EveTargetLifetime && key != EveAlphaNames &&
                    key != EveRenderTextureBacking &&
                    key != EveParticleCommandBuffers &&
                    key != EveParticleFieldCleanup &&
                    key != ScattererRendererValidity &&
                    key != PqsTangentNormals &&
                    !key.StartsWith("Firefly.", StringComparison.Ordinal),
                StringComparer.Ordinal);
            // These seven keys are switched back on after the exclusion pass. For example,
            // "eve-curve-bake" ends up true even though the lambda above excluded it.
            foreach (string key in new[] { DeferredSsrCleanup, EveMappedDds,
                    EveRenderTextureBacking, EveTargetLifetime, EveAlphaNames,
                    EveCurveBake, ScattererMotionMatrices }) {
                defaults[key] = true;
            }
            try {
                // A missing file is not an error: the built-in defaults are used as they stand.
                if (!File.Exists(ConfigFile)) return defaults;
                foreach (string line in File.ReadLines(ConfigFile)) {
                    int separator = line.IndexOf('=');
                    // Lines with no '=' or a leading '=' are skipped, so comments or blank lines
                    // cost nothing.
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator).Trim();
                    // Unknown keys and values that bool.TryParse rejects are ignored, leaving the
                    // default. Parsing ignores case, so "eve-wet-trees = False" sets that key to
                    // false.
                    if (defaults.ContainsKey(key) && bool.TryParse(
                            line.Substring(separator + 1).Trim(), out bool value)) {
                        defaults[key] = value;
                    }
                }
            } catch (IOException error) {
                Debug.LogWarning("[QUAMEVIK Settings] " + error.Message);
            } catch (UnauthorizedAccessException error) {
                Debug.LogWarning("[QUAMEVIK Settings] " + error.Message);
            }
            return defaults;
        }

        internal static void Save(Dictionary<string, bool> values)
        {
            // A GUID in "N" form gives each save its own temporary name beside the settings file,
            // so concurrent saves do not share one.
            string temporary = ConfigFile + "." +
                Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // values must hold every entry of Keys; a missing one throws while the lines are
                // being written, and the finally block then removes the partial file.
                File.WriteAllLines(temporary, Keys.Select(key =>
                    key + " = " + (values[key] ? "true" : "false")));
                // The file is written completely before it takes the place of the old one, so
                // readers never see a half-written settings file. No backup copy is kept.
                if (File.Exists(ConfigFile)) File.Replace(temporary, ConfigFile, null);
                else File.Move(temporary, ConfigFile);
            }
            finally {
                // After a successful replace or move, the temporary file no longer exists, so this
                // only cleans up after a failure.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// This is a lazy iterator: the manifest is opened and checked only as the caller
        /// enumerates. An unknown kind therefore throws partway through enumeration, after earlier
        /// lines have already been yielded.
        /// </summary>
        public static IEnumerable<string> EnabledModules(string manifest)
        {
            foreach (string line in File.ReadLines(manifest)) {
                // The first tab-separated field names the module kind; the rest of the line is
                // passed through unchanged unless rewritten below.
                string kind = line.Split('\t')[0];
                string key;
                switch (kind) {
                case "drag-cube":
                case "buoyancy-pose":
                case "origin-velocity":
                case "drag-axis-area":
                case "zero-force":
                case "thermal-corners":
                case "thermal-basis":
                case "sync-gate":
                case "lift-projection":
                    key = "physics"; break;
                case "engine-groups":
                case "priority-fuel":
                case "resource-mass":
                case "fuel-index":
                case "module-slot":
                case "engine-pose":
                case "fuel-totals-array":
                    key = "parts"; break;
                case "vertex-bindings":
                case "particle-effect":
                case "prefab-fx-unused-velocity":
                    key = "rendering"; break;
                case "partset-lifetime":
                case "commnet-lifetime":
                case "scene-lifetime":
                case "config-compaction":
                case "static-font-atlas":
                    key = "loading"; break;
                case "pqs-pool":
                case "terrain-blend":
                case "maps-cached":
                    key = "terrain"; break;
                // This kind needs either of two options rather than one, so it is decided and
                // yielded here and skips the shared check below.
                case "crew-pause":
                    if (Enabled("loading") || Enabled("portraits"))
                        yield return line;
                    continue;
                default: throw new InvalidDataException(
                    "Unknown QUAMEVIK module: " + kind);
                }
                // Every other kind passes only when its group's option is on, so a drag-cube line
                // needs "physics" before the rewrite below is considered.
                if (!Enabled(key)) continue;
                // Replaces the second field with the drag-cube payload name. For example,
                // "drag-cube\tA\tB" becomes "drag-cube\tDragCubeFarDirect.dll.bin\tB".
                if (kind == "drag-cube" && Enabled("far-integration") &&
                        FarIntegrationSupported) {
                    var parts = line.Split('\t');
                    parts[1] = FarDragCube;
                    yield return string.Join("\t", parts);
                    continue;
                }
                yield return line;
            }
        }
    }

    /// <summary>
    /// Runs once as soon as the game starts, then destroys itself whether or not binding worked.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class ParallaxStartup : MonoBehaviour
    {
        internal const string Payload = "StockOverEngineering.ParallaxResidency.dll.bin";
        /// <summary>
        /// Set only when binding the payload throws. Once set, it wins over every live check, so
        /// Available stays false for the rest of the session.
        /// </summary>
        private static string unavailableReason;

        internal static bool Available => UnavailableReason == null;

        internal static string UnavailableReason {
            get {
                if (unavailableReason != null) return unavailableReason;
                if (!File.Exists(PayloadPath))
                    return "Requires the RALNOTRA Parallax integration.";
                // Checks run in order: payload file, then platform, pointer size and graphics API,
                // then game version, then required assemblies. Only the first failure is reported.
                if (Application.platform != RuntimePlatform.WindowsPlayer ||
                        IntPtr.Size != 8 || SystemInfo.graphicsDeviceType !=
                            UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
                    return "Requires Windows x64 with Direct3D 11.";
                if (Versioning.version_major != 1 ||
                        Versioning.version_minor != 12 ||
                        Versioning.Revision != 5)
                    return "Requires KSP 1.12.5.";
                if (!StartupOptions.AssemblyInstalled("ParallaxContinued") ||
                        !StartupOptions.AssemblyInstalled("KSPTextureLoader"))
                    return "Requires Parallax Continued and KSPTextureLoader.";
                return null;
            }
        }

        private static string PayloadPath => Path.Combine(
            StartupOptions.DataDirectory, "Payloads", Payload);
        internal static string ProfilePath => Path.Combine(
            StartupOptions.DataDirectory, "Parallax");

        private void Awake()
        {
            // When the target assembly is not loaded, nothing is checked or logged and the addon
            // simply removes itself.
            if (StartupOptions.ParallaxInstalled) {
                string blocked = UnavailableReason;
                if (blocked != null) {
                    Debug.LogWarning(
                        "[RALNOTRA Parallax] Memory profile unavailable: " +
                        blocked);
                    Destroy(this);
                    return;
                }
                try {
                    Assembly payload = Assembly.LoadFrom(PayloadPath);
                    Type controller = payload.GetType(
                        "QuamevikParallaxRelease", true);
                    // The compatibility check runs even when the memory option is off, so a bind
                    // failure is recorded either way; the profile only starts if the option is on.
                    controller.GetMethod("CheckCompatibility").Invoke(null,
                        null);
                    if (StartupOptions.Enabled(
                            StartupOptions.ParallaxMemory)) {
                        controller.GetMethod("Start").Invoke(null,
                            new object[] { ProfilePath });
                    }
                }
                catch (Exception error) {
                    // Recording the reason here makes Available report false and tells callers to
                    // look in the log for the exception.
                    unavailableReason = "RALNOTRA could not bind the Parallax " +
                        "integration. See KSP.log.";
                    Debug.LogException(error);
                }
            }
            Destroy(this);
        }
    }

    /// <summary>
    /// Runs once at startup to set the two availability flags that StartupOptions reads, then
    /// destroys itself.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class FlightModCompatibility : MonoBehaviour
    {
        /// <summary>
        /// The Harmony owner id; the failure path uses it to remove only the patches this class
        /// applied.
        /// </summary>
        private const string FarOwner = "ralnotra.far.vector-normalization";
        internal static bool FarAvailable { get; private set; }
        internal static bool WaterfallAvailable { get; private set; }

        private void Awake()
        {
            if (StartupOptions.FarInstalled) BindFar();
            if (StartupOptions.WaterfallInstalled) BindWaterfall();
            Destroy(this);
        }

        /// <summary>
        /// Any failure is logged and leaves WaterfallAvailable false. The flag reflects the
        /// payload's own Available property, not merely a successful load.
        /// </summary>
        private static void BindWaterfall()
        {
            try {
                string path = Path.Combine(StartupOptions.DataDirectory,
                    "Payloads", "WaterfallMaterialBatchRuntime.dll.bin");
                Assembly payload = Assembly.LoadFrom(path);
                Type compatibility = payload.GetType(
                    "WaterfallWork.WaterfallCompatibility", true);
                compatibility.GetMethod("Initialize").Invoke(null, null);
                WaterfallAvailable = (bool)compatibility.GetProperty(
                    "Available").GetValue(null, null);
            }
            catch (Exception error) {
                Debug.LogWarning("[RALNOTRA Waterfall] Could not load " +
                    "integration: " + error);
            }
        }

        private static void BindFar()
        {
            Harmony harmony = new Harmony(FarOwner);
            try {
                Assembly far = AppDomain.CurrentDomain.GetAssemblies().First(item =>
                    item.GetName().Name == "FerramAerospaceResearch");
                // If the aerodynamics assembly already has this options type, it is marked
                // available without looking for or patching the method.
                if (far.GetType("FerramAerospaceResearch.QuamevikPerformanceOptions",
                        false) != null) {
                    FarAvailable = true;
                    return;
                }
                Type section = far.GetType(
                    "FerramAerospaceResearch.FARAeroComponents." +
                    "FARAeroSection", true);
                Type context = section.GetNestedType("IForceContext",
                    BindingFlags.Public | BindingFlags.NonPublic);
                if (context == null)
                    throw new MissingMemberException(section.FullName,
                        "IForceContext");
                Type floatType = typeof(float);
                // The overload is matched exactly as four floats plus the nested context type; a
                // change in that signature throws and leaves the method unpatched.
                MethodInfo target = AccessTools.DeclaredMethod(
                    section, "CalculateAeroForces",
                    new[] { floatType, floatType, floatType, floatType, context });
                if (target == null)
                    throw new MissingMethodException(section.FullName,
                        "CalculateAeroForces");
                // This is a dry run on the unpatched IL that throws unless exactly two call sites
                // match, so Harmony is never asked to patch a method of unexpected shape.
                RewriteNormalization(PatchProcessor.GetOriginalInstructions(
                    target));
                // With the option off, the method stays unpatched but the flag is still set,
                // because the dry run proved the method is compatible.
                if (StartupOptions.Enabled("far-aerodynamics")) {
                    harmony.Patch(target, transpiler: new HarmonyMethod(
                        typeof(FlightModCompatibility),
                        nameof(RewriteNormalization)));
                    FarForceKernels.Install(far);
                    Debug.Log("[RALNOTRA FAR] Flight and prediction normalization " +
                        "hooks installed.");
                }
                FarAvailable = true;
            }
            catch (Exception error) {
                // Also removes the transpiler if FarForceKernels.Install throws after patching, so
                // a failed bind leaves the method as it was.
                harmony.UnpatchAll(FarOwner);
                Debug.LogWarning("[RALNOTRA FAR] Aerodynamic calculation " +
                    "unchanged: " + error.Message);
            }
        }

        private static readonly MethodInfo StockNormalize =
            AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.normalized));
        private static readonly MethodInfo FastNormalize =
            AccessTools.DeclaredMethod(typeof(FlightModCompatibility),
                nameof(Normalize));

        /// <summary>
        /// Retargets each direct call to the Vector3.normalized getter at Normalize. A property
        /// call on a struct receives the vector's address, so a static method taking ref Vector3
        /// uses the same stack. Only plain call opcodes are matched. Any count other than two
        /// throws, which both the dry run and the real patch depend on.
        /// </summary>
        private static System.Collections.Generic.List<CodeInstruction>
            RewriteNormalization(
                IEnumerable<CodeInstruction> instructions)
        {
            var result = instructions.ToList();
            int replacements = 0;
            foreach (var instruction in result) {
                if (instruction.opcode == OpCodes.Call &&
                        instruction.Calls(StockNormalize)) {
                    instruction.operand = FastNormalize;
                    replacements++;
                }
            }
            if (replacements != 2)
                throw new InvalidOperationException(
                    "Unexpected FAR section normalization sites: " +
                    replacements);
            return result;
        }

        /// <summary>
        /// Takes the vector by ref to match the stack of the getter call it replaces, then passes
        /// it by value to FarForceAtoms.Normalize.
        /// </summary>
        private static Vector3 Normalize(ref Vector3 vector)
        {
            return FarForceAtoms.Normalize(vector);
        }
    }
}
