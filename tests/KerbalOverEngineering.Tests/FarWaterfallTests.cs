// FAR, Waterfall and Firefly integrations as the host starts them, on the mod stand-ins
// (JOBS.md A03, A04, A05, A06, A22, A23, A58, A61).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FerramAerospaceResearch.FARAeroComponents;
using FerramAerospaceResearch.FARPartGeometry;
using HarmonyLib;
using Host;
using UnityEngine;
using Xunit;
using static KerbalOverEngineering.Tests.VisualModTests;

namespace KerbalOverEngineering.Tests
{
    /// <summary>
    /// Sharing the "Game" collection makes xUnit run these tests one at a time with the other
    /// classes in it, since all of them start the same session and read its log and static game
    /// state.
    /// </summary>
    [Collection("Game")]
    public class FarWaterfallTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Session.Start runs before every test in
        /// this class.
        /// </summary>
        public FarWaterfallTests() { Session.Start(); }

        /// <summary>
        /// Keeps only the last force handed to AddForce and drops its location, so each
        /// CalculateAeroForces run leaves one force vector to compare.
        /// </summary>
        sealed class Flow : FARAeroSection.IForceContext
        {
            public Vector3 LocalVelocity { get; set; }
            public Vector3 SectionNormal { get; set; }
            public Vector3 Force;
            public void AddForce(Vector3 force, Vector3 location) { Force = force; }
        }

        static void UnpatchedForces(FARAeroSection section, float density, float mach, float reynolds, float knudsen,
            FARAeroSection.IForceContext context) => throw new NotImplementedException();

        /// <summary>
        /// Gives a method body with a single normalization call, the input the rewrite must refuse.
        /// </summary>
        static Vector3 OneNormalization(Vector3 v) => v.normalized;

        [Fact]
        public void FarNormalizationGivesTheSameForces()
        {
            Assert.True((bool)Static("Quamevik.Menu.FlightModCompatibility", "FarAvailable"));
            MethodInfo target = AccessTools.Method(typeof(FARAeroSection), "CalculateAeroForces");
            Assert.True(PatchedBy(target, "ralnotra.far.vector-normalization"));
            // This has to run before UnpatchedForces is called, or the call throws
            // NotImplementedException.
            Harmony.ReversePatch(target, new HarmonyMethod(typeof(FarWaterfallTests), nameof(UnpatchedForces)));
            var section = new FARAeroSection { area = 2.5f };
            var patched = new Flow { LocalVelocity = new Vector3(3f, -40f, 170f), SectionNormal = new Vector3(0.2f, 1f, 0.1f) };
            // The stock run gets its own Flow with the same inputs, so both forces survive for the
            // comparison.
            var stock = new Flow { LocalVelocity = patched.LocalVelocity, SectionNormal = patched.SectionNormal };
            section.CalculateAeroForces(1.1f, 0.6f, 2e6f, 0.01f, patched);
            UnpatchedForces(section, 1.1f, 0.6f, 2e6f, 0.01f, stock);
            // The tuple compares each float component exactly, so the rewritten normalization must
            // give bit-identical forces and not merely close ones.
            Assert.Equal((stock.Force.x, stock.Force.y, stock.Force.z), (patched.Force.x, patched.Force.y, patched.Force.z));
            Assert.True(Session.Logged("[RALNOTRA FAR] Flight and prediction normalization hooks installed."));
            // A body with a single normalization site is refused.
            var rewrite = AccessTools.Method(PluginType("Quamevik.Menu.FlightModCompatibility"), "RewriteNormalization");
            // The compiled IL of OneNormalization is fed to RewriteNormalization as its
            // instruction list.
            var single = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(FarWaterfallTests), nameof(OneNormalization)));
            // MethodInfo.Invoke wraps anything the method throws in a TargetInvocationException,
            // so the real refusal is read from InnerException.
            var refused = Assert.Throws<TargetInvocationException>(() => rewrite.Invoke(null, new object[] { single }));
            Assert.IsType<InvalidOperationException>(refused.InnerException);
        }

        [Fact]
        public void FarForceKernelsRefuseUnreviewedModuleBodies()
        {
            // GetPatchInfo gives null only when no owner at all has patched the method, so these
            // lines show that both force methods stay untouched.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(FARAeroPartModule), "AddLocalForceAndTorque")));
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(FARAeroPartModule), "ApplyForces")));
            Assert.False(Session.Logged("[RALNOTRA FAR] Installed"));
        }

        [Fact]
        public void WaterfallBindingDrivesPlumesThroughThePayload()
        {
            Assert.True(Session.Logged("[RALNOTRA Waterfall] Material cleanup hooks installed."));
            Assert.True(Session.Logged("[RALNOTRA Waterfall] Single-element numeric loops installed."));
            Assert.True(Session.Logged("[RALNOTRA Waterfall] ShineFix leaves existing plume materials with Waterfall."));
            // The test checks the patch on CleanupEffect by its owner id before driving the
            // module.
            Assert.True(PatchedBy(AccessTools.Method(typeof(Waterfall.WaterfallEffect), "CleanupEffect"), "ralnotra.waterfall.material-lifetime"));
            var engine = new GameObject("engine");
            var fx = engine.AddComponent<Waterfall.ModuleWaterfallFX>();
            fx.meshesPerEffect = 1;
            fx.throttle = 0.5f;
            Runner.Frames(2);
            // The single-element kernels give the integrators' own results.
            Waterfall.WaterfallEffect effect = Assert.Single(fx.FX);
            Renderer plume = Assert.Single(effect.effectRenderers);
            Assert.Equal(0.5f, plume.material.GetFloat("_Intensity"));
            Assert.Equal(1.5f, plume.material.GetFloat("_Stretch"));
            Assert.True(plume.enabled);
            // ShineFix leaves the plume's material alone but still patches other part renderers.
            Material own = plume.sharedMaterial;
            ShineFix.Runtime.PatchRenderer("engine", plume, true, true);
            Assert.Same(own, plume.sharedMaterial);
            var hull = new GameObject("hull").AddComponent<MeshRenderer>();
            hull.sharedMaterial = new Material(Shader.Find("KSP/Specular"));
            ShineFix.Runtime.PatchRenderer("hull", hull, true, true);
            // The hull's material is only renamed with this suffix if it was swapped for a patched
            // copy.
            Assert.EndsWith("(ShineFix)", hull.sharedMaterial.name);
            // The plume's own material copy goes to the flight resource lifetime (008) with the module.
            Material copy = plume.material;
            UnityEngine.Object.Destroy(engine);
            UnityEngine.Object.Destroy(hull.gameObject);
            // Unity's Object.Destroy takes effect at the end of the frame, so frames must run
            // before the destroyed objects can be checked.
            Runner.Frames(3);
            Assert.True(Session.Logged("[QUAMEVIK Waterfall Material Lifetime] ownership tracking enabled"));
            // Unity's overloaded == reports a destroyed object as null while the C# reference is
            // still held, which Assert.Null would not see.
            Assert.True(copy == null);
        }

        [Fact]
        public void WaterfallBatchingRefusesWithoutTheReviewedPlayer()
        {
            Assert.True(Session.Logged("[RALNOTRA Waterfall] Batching unavailable: "));
            // No patch on EffectFloatIntegrator.Apply means the integrators keep their unbatched
            // code.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(Waterfall.EffectFloatIntegrator), "Apply")));
        }

        [Fact]
        public void FireflyPortLoaderRefusesWithoutItsRuntime()
        {
            // The port only starts when a Firefly option is on, as the options window saves it.
            string root = Path.Combine(Path.GetTempPath(), "ksp-firefly-" + Guid.NewGuid().ToString("N"));
            try {
                // The host runs on a full copy of the game, so writing options.cfg never touches
                // the shared Session.GameRoot.
                CopyDirectory(Session.GameRoot, root);
                File.WriteAllText(Path.Combine(root, "GameData", "KerbalOverEngineering", "PluginData", "options.cfg"), "firefly-effects = true\n");
                // The refusal is checked in the log text that RunHost returns for that copied
                // root.
                Assert.Contains("[QUAMEVIK Firefly] Could not load the port", Session.RunHost(root));
            } finally { Directory.Delete(root, true); }
        }

        /// <summary>
        /// Copies files one level at a time and recurses into each subfolder; File.Copy without
        /// overwrite throws if a target already exists, which the fresh GUID folder avoids.
        /// </summary>
        static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string directory in Directory.GetDirectories(from)) CopyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
        }

        [Fact]
        public void FarTextureAdmissionRefusesUnreviewedBinaries()
        {
            string gameData = Path.Combine(Session.GameRoot, "GameData");
            // The admission has to answer false for the binaries found here, yet still list every
            // top-level GameData folder.
            Assert.False((bool)Static("Quamevik.FarTextureCache.AssetAdmission", "IsSupported", gameData));
            var listed = (System.Collections.Generic.IEnumerable<string>)Static("Quamevik.FarTextureCache.AssetAdmission", "EnumerateDirectories", gameData);
            // Both sides are sorted first, so only the set of folders has to match and not the
            // order it is enumerated in.
            Assert.Equal(Directory.GetDirectories(gameData).OrderBy(d => d), listed.OrderBy(d => d));
        }

        [Fact]
        public void FarVoxelChunksAreAllocatedOnDemand()
        {
            Assert.True((bool)Static("Quamevik.FarVoxelPool.Bootstrap", "Available"));
            Assert.True(Session.Logged("[QUAMEVIK FAR] Voxel chunks allocated on demand."));
            // VoxelSetup laid no chunks in advance: the pool holds only chunks that flights rented on demand and returned.
            int quota = (int)typeof(VehicleVoxel).GetField("MAX_CHUNKS_IN_QUEUE", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The pool must hold fewer chunks than the quota; a full pool would mean chunks had
            // been laid in advance.
            Assert.InRange(VehicleVoxel.PooledChunks, 0, quota - 1);
            // Renting every pooled chunk empties the pool; with 3 pooled chunks, for example,
            // three rents drain it and the fourth must raise chunksAllocated from n to n + 1.
            var held = Enumerable.Range(0, VehicleVoxel.PooledChunks).Select(_ => VehicleVoxel.RentChunk()).ToList();
            int allocated = VehicleVoxel.chunksAllocated;
            held.Add(VehicleVoxel.RentChunk());
            Assert.Equal(allocated + 1, VehicleVoxel.chunksAllocated);
            // Every rented chunk goes back, so later tests find the pool as it was.
            held.ForEach(VehicleVoxel.ReturnChunk);
            // A body without the quota load is left alone.
            var findQuota = AccessTools.Method(PluginType("Quamevik.FarVoxelPool.Bootstrap"), "FindQuota");
            var other = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(VehicleVoxel), "RentChunk"));
            // RentChunk's IL has no load of the quota field, and FindQuota gives -1 for such a
            // body.
            Assert.Equal(-1, findQuota.Invoke(null, new object[] { other, typeof(VehicleVoxel) }));
        }

        /// <summary>
        /// Loads the scene, runs 200 frames with a 5 ms sleep after each (at least a second of wall
        /// time), then reads the sweep counter, so work done outside the frame loop has time to
        /// finish.
        /// </summary>
        static int SweepsAfter(GameScenes scene)
        {
            Runner.LoadScene(scene);
            for (int i = 0; i < 200; i++) { Runner.Frames(1); Thread.Sleep(5); }
            return (int)Static("FarWorkerLifetime", "CompletedSweeps");
        }

        [Fact]
        public void FarWorkersAreSweptAfterLeavingFlight()
        {
            // The main menu count is the baseline for the steps below, and their order matters.
            int before = SweepsAfter(GameScenes.MAINMENU);
            // Scene changes that do not leave flight start no sweep.
            Assert.Equal(before, SweepsAfter(GameScenes.SPACECENTER));
            SweepsAfter(GameScenes.FLIGHT);
            // Only the move from flight back to the main menu adds exactly one sweep.
            Assert.Equal(before + 1, SweepsAfter(GameScenes.MAINMENU));
        }
    }
}
