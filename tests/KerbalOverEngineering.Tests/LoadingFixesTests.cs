/*
 * Runs xUnit checks against the host game that Session starts or copies. Each check reads the log
 * lines a loading fix writes, then probes that fix's effect directly. All tests sit in the "Game"
 * collection, so xUnit runs them one after another against the same process-wide state:
 * environment variables, live options, Harmony patches and the started session. Tests that change
 * that state put it back in finally blocks so later tests see the defaults. Session.RunHost
 * returns the host's output as one string, which the tests search for counts and phrases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CraftLinkFix;
using HarmonyLib;
using Host;
using KerbalOverEngineering.Options;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    /// <summary>DLC caches, craft links, portraits, config growth, event paths (JOBS.md A31-A60).</summary>
    [Collection("Game")]
    public class LoadingFixesTests
    {
        [Fact]
        public void EarlyDlcCacheServesTheCommunityPreloaderFromVerifiedLz4()
        {
            Session.Start();
            // Each of the three DLC bundles logs one verified LZ4 load, and every loaded bundle
            // must report lz4 compression. Open must reject the generation name "not-a-generation"
            // with ArgumentException.
            Assert.Equal(3, Session.Lines("[QUAMEVIK EarlyDlcCache] Loaded verified LZ4: ").Length);
            Assert.All(Expansions.BundleLoader.loadedBundles.Values, info => Assert.Equal("lz4", info.bundle.Compression));
            Assert.Throws<ArgumentException>(() => GarvoTec.GenerationCache.Open(Path.GetTempPath(), "not-a-generation"));
        }

        [Fact]
        public void StockDlcLoadsFromTheCacheBuiltByTheBuilder()
        {
            // Works on a copy of the game so the caches built here stay out of other tests; the
            // copy's parent directory, which also holds the cache root below, is deleted at the
            // end.
            string game = Session.CopyGame();
            string first = Session.RunHost(game, "--stock");
            // The first run builds all three caches, and the file loader reports lz4 mode for each
            // of them.
            Assert.Equal(3, first.Split('\n').Count(l => l.Contains("[DlcCacheFix] LZ4 cache ready")));
            Assert.Equal(3, first.Split('\n').Count(l => l.Contains("[QUAMEVIK DLC File]") && l.Contains("mode=lz4")));
            // A second run on the same copy must find and verify all three caches and build none.
            string second = Session.RunHost(game, "--stock");
            Assert.Contains("verified existing=3", second);
            Assert.Contains("built=0; existing=3", second);
            // A cache root given with a trailing separator takes its staging files all the same.
            string root = Path.Combine(Path.GetDirectoryName(game), "cache") + Path.DirectorySeparatorChar;
            // The store is keyed by a 32-character id: Commit takes the staging file under that
            // key, and TryResolve must then find it even though the root ends in a separator.
            var store = new DlcCacheFix.CacheStore(root, "engine");
            Directory.CreateDirectory(root);
            File.WriteAllText(root + "staging", "bundle");
            store.Commit(new string('a', 32), root + "staging");
            Assert.True(store.TryResolve(new string('a', 32), out _));
            // Setting the variable to "0" turns the file loader off, so the third run must not log
            // its install; it is cleared in finally so later runs load again.
            Environment.SetEnvironmentVariable("QUAMEVIK_DLC_FILE_LOAD", "0");
            try {
                Assert.DoesNotContain("[QUAMEVIK DLC File] installed", Session.RunHost(game, "--stock"));
            } finally {
                Environment.SetEnvironmentVariable("QUAMEVIK_DLC_FILE_LOAD", null);
                Directory.Delete(Path.GetDirectoryName(game), true);
            }
        }

        [Fact]
        public void CraftLoadLinksPartsThroughTheIndex()
        {
            Session.Start();
            // Each spec is name:parent:attach. The parent value is the number after an earlier
            // part's underscore, so "11" points at pod_11 and "22" at tank_22. The pod's empty
            // third field adds no attach value.
            var craft = new ConfigNode("SHIP");
            string[] parts = { "pod_11:0:", "tank_22:11:top,11", "engine_33:22:top,22" };
            foreach (string spec in parts) {
                string[] f = spec.Split(':');
                ConfigNode part = craft.AddNode("PART");
                part.AddValue("part", f[0]);
                part.AddValue("parent", f[1]);
                if (f[2].Length > 0) part.AddValue("attach", f[2]);
            }
            // The counter is read before loading, so a rise afterwards shows the links were
            // resolved through the index.
            long indexed = LinkScope.IndexedLookups;
            var ship = new ShipConstruct();
            Assert.True(ship.LoadShip(craft, 0, true, out _));
            Assert.Null(ship.parts[0].parent);
            Assert.Same(ship.parts[0], ship.parts[1].parent);
            Assert.Same(ship.parts[1], ship.parts[2].attachNodes[0].attachedPart);
            Assert.All(ship.parts, p => Assert.True(p.modulesInitialized));
            Assert.True(LinkScope.IndexedLookups > indexed);
            // ToList enumerates the transpiler's output, so an exception thrown while rewriting
            // ShipTarget's original instructions is raised inside Assert.Throws.
            Assert.Throws<NotSupportedException>(() =>
                CraftLinkFix.Patch.TranspileAttach(PatchProcessor.GetOriginalInstructions(CraftLinkFix.Patch.ShipTarget())).ToList());
        }

        [Fact]
        public void PortraitsRenderEveryFrameWhileTheLiveOptionIsOn()
        {
            Session.Start();
            Assert.True(Session.Logged("[PortraitFrameFix] enabled"));
            var fast = new GameObject("kerbal").AddComponent<Kerbal>();
            // At full rate a kerbal renders its avatar on nearly every frame: at least 18 of the
            // 20.
            Runner.Frames(20);
            Assert.True(fast.avatarRenders >= 18, "renders " + fast.avatarRenders);
            // Turning the live option off switches new kerbals to timed renders, 1 to 3 in 20
            // frames; finally turns it back on so later tests keep full rate.
            Assert.True(LiveOptions.Apply("Stock.PortraitFullRate", false));
            try {
                var timed = new GameObject("kerbal").AddComponent<Kerbal>();
                Runner.Frames(20);
                Assert.InRange(timed.avatarRenders, 1, 3);
                UnityEngine.Object.Destroy(timed.gameObject);
            } finally {
                LiveOptions.Apply("Stock.PortraitFullRate", true);
                UnityEngine.Object.Destroy(fast.gameObject);
            }
        }

        [Fact]
        public void ConfigValueListsGrowByHalfFrom64Entries()
        {
            Session.Start();
            Assert.True(Session.Logged("[StockOverEngineering] config-growth Installed"));
            var node = new ConfigNode("TEST");
            // 71 values pass the 64-entry mark, and the capacity must then be 105 rather than the
            // 128 that List<T> doubling from 64 would give.
            for (int i = 0; i < 71; i++) node.AddValue("k" + i, i);
            // The backing list is private, so its capacity is read by reflection.
            var values = (List<ConfigNode.Value>)AccessTools.Field(typeof(ConfigNode.ValueList), "values").GetValue(node.values);
            Assert.Equal(105, values.Capacity);
            // The session has already installed the feature, so a second Install returns this
            // message instead of patching again.
            Assert.Equal("Stock ConfigNode.ValueList.Add unavailable or already owned", ConfigValueGrowthFeature.Install(null));
        }

        [Fact]
        public void PropellantGaugesReadThroughOneLookup()
        {
            Session.Start();
            Assert.True(Session.Logged("[RALNOTRA EventPath] Applied Stock.PropellantGaugeLookup"));
            var engine = new GameObject("engine").AddComponent<ModuleEngines>();
            // 30 of 120 units fills the gauge to 0.25, and its message is the propellant's display
            // name.
            var fuel = new Propellant(1) { displayName = "LiquidFuel", currentAmount = 30, totalResourceCapacity = 120 };
            var gauge = engine.AddPropellantGauge(fuel);
            engine.UpdatePropellantGauge(fuel);
            Assert.Equal(0.25f, gauge.value);
            Assert.Equal("LiquidFuel", gauge.message);
            // A propellant that was never given a gauge must pass through the update without
            // throwing.
            engine.UpdatePropellantGauge(new Propellant(2));
            // Keys that Settings leaves off install nothing.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(KSP.UI.Screens.StageManager), "ActivateStage")));
            UnityEngine.Object.Destroy(engine.gameObject);
        }

        [Fact]
        public void NativeRenderingFixesStopAtTheirGates()
        {
            Session.Start();
            // Each native fix logs the gate it stops at: the unsupported image, the kept shader
            // path and the missing kernel32 library.
            Assert.True(Session.Logged("[NativeTextureFix] Disabled: Unsupported Unity native image"));
            Assert.True(Session.Logged("[RALNOTRA ShaderConstants] original Unity path retained"));
            Assert.True(Session.Logged("Unable to load shared library 'kernel32'"));
            // 043 PQS noise preparation starts and stops at the IL hash of the host's Simplex.noise.
            Assert.True(Session.Logged("[RALNOTRA PQS Noise] Disabled: Cannot prepare PQS noise: Simplex.noise has IL hash"));
        }
    }
}
