/*
 * Each test checks one game or mod patch installed at start-up. It reads the patch's install line
 * from the log and drives the patched code with small built objects. Results are compared against
 * a stock or hand-computed result, or against what lifetime clean-up should leave behind. Most
 * tests then hand the patch's rewriter an unsuitable original method body, read through Body, and
 * expect it to throw instead of installing. All share the started session, so each one restores
 * the statics, patches and scene it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using HarmonyLib;
using Host;
using KerbalEngineer;
using KerbalEngineer.Flight.Readouts.Body;
using KerbalEngineer.Flight.Sections;
using KerbalEngineer.Settings;
using KerbalFX.ImpactPuffs;
using KSPCommunityFixes.Performance;
using Quamevik.Menu;
using ShineFix;
using StockOverEngineering;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    /// <summary>
    /// Shares the Game collection, so it never runs alongside the other classes that drive the same
    /// session.
    /// </summary>
    [Collection("Game")]
    public class StockModsTests
    {
        /// <summary>
        /// Lets reflection find fields and methods whatever their access or static-ness.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static object Call(Type type, string method, params object[] args) => Session.Call(type, method, args);

        private static Type Plugin(string name) => typeof(StartupOptions).Assembly.GetType(name, true);

        /// <summary>
        /// Reads a method's original IL regardless of patches. This gives the rewriters a real body
        /// that lacks the shape they look for.
        /// </summary>
        private static List<CodeInstruction> Body(Type type, string method) =>
            PatchProcessor.GetOriginalInstructions(AccessTools.DeclaredMethod(type, method));

        /// <summary>
        /// Raised by the Harmony postfix on Mesh.normals and reset just before patching, so it
        /// counts only reads inside BuildTangents.
        /// </summary>
        private static int normalReads;
        private static void CountRead() => normalReads++;

        [Fact]
        public void TangentsReadTheNormalsOnceAndStayTheSame()
        {
            Session.Start();
            Assert.True(Session.Logged("[QUAMEVIK PQS Tangents] Reads mesh normals once per terrain quad."));
            var normals = new[] { Vector3.up, new Vector3(1f, 1f, 0f).normalized, new Vector3(0f, 0.6f, 0.8f), Vector3.right };
            var quad = new GameObject("quad").AddComponent<PQ>();
            quad.mesh = new Mesh { normals = normals };
            // Sets the vertex count to four so it matches the four normals on the mesh.
            PQS.cacheVertCount = normals.Length;
            normalReads = 0;
            var counter = new Harmony("test.stockmods.normals");
            // The postfix runs after every read of the normals getter. Its unique Harmony id is
            // removed in finally so no other test sees the counter.
            counter.Patch(AccessTools.PropertyGetter(typeof(Mesh), "normals"),
                postfix: new HarmonyMethod(typeof(StockModsTests), nameof(CountRead)));
            try { PQS.BuildTangents(quad); } finally { counter.UnpatchAll("test.stockmods.normals"); }
            Assert.Equal(1, normalReads);
            for (int i = 0; i < normals.Length; i++) {
                // The expected tangent is +z crossed with the normal, then orthonormalized. For
                // Vector3.up the cross gives (−1, 0, 0); for Vector3.right it gives (0, 1, 0).
                Vector3 n = normals[i], t = Vector3.Cross(new Vector3(0f, 0f, 1f), n);
                Vector3.OrthoNormalize(ref n, ref t);
                Assert.Equal((t.x, t.y, t.z), (quad.mesh.tangents[i].x, quad.mesh.tangents[i].y, quad.mesh.tangents[i].z));
            }
            // A body that never reads the normals is refused.
            Assert.Throws<InvalidOperationException>(() =>
                Call(typeof(StockPqsTangentNormals), "ReadNormalsOnce", Body(typeof(PQS), "ResetSphere"), null));
            UnityEngine.Object.Destroy(quad.gameObject);
        }

        [Fact]
        public void CraterHeightsMatchTheVoronoiNoiseBitForBit()
        {
            Session.Start();
            Assert.True(Session.Logged("[QUAMEVIK PQS Voronoi] Stock crater height uses ordered, bounded cell search."));
            var craters = new GameObject("craters").AddComponent<PQSMod_VoronoiCraters>();
            // The seed matches the one given to the reference Voronoi, so both produce the same
            // noise field.
            craters.voronoiSeed = 9014;
            craters.OnSetup();
            var noise = new LibNoise.Voronoi(47.0, 0.125, 9014, true);
            // Seed 7 makes the 200 directions the same on every run. They are not normalized, and
            // each component lies in [−1, 1).
            var random = new System.Random(7);
            for (int i = 0; i < 200; i++) {
                var direction = new Vector3d(random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1, random.NextDouble() * 2 - 1);
                var data = new PQS.VertexBuildData { directionFromCenter = direction, vertHeight = 1000.0 };
                craters.OnVertexBuildHeight(data);
                // Height is 1000 minus 200 times the negated noise clamped at zero. For example,
                // noise −0.3 gives 1000 − 60 = 940, and noise 0.2 gives 1000.
                double expected = 1000.0 - 200.0 * Math.Max(0.0, -noise.GetValue(direction.x, direction.y, direction.z));
                Assert.Equal(BitConverter.DoubleToInt64Bits(expected), BitConverter.DoubleToInt64Bits(data.vertHeight));
            }
            Assert.Contains("StockOverEngineering.Stock.PqsVoronoiCrater",
                Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(PQSMod_VoronoiCraters), "OnVertexBuildHeight")).Owners);
            // A crater body with no noise call is refused.
            Assert.Throws<InvalidOperationException>(() =>
                Call(typeof(StockPqsVoronoiCrater), "UseOrderedSearch", Body(typeof(PQS), "ResetSphere")));
            UnityEngine.Object.Destroy(craters.gameObject);
        }

        [Fact]
        public void EachSphereRunsOneUpdateRoutine()
        {
            Session.Start();
            Assert.True(Session.Logged("[StockOverEngineering] PQS coroutine lifetime installed."));
            var sphere = new GameObject("sphere").AddComponent<PQS>();
            // Starting twice must not leave two update routines running.
            sphere.StartSphere(true);
            sphere.StartSphere(true);
            sphere.ForceStart();
            // The counter is cleared after start-up, so only frames from here count. Two frames
            // give 2 with one routine, and would give 4 with two.
            sphere.sphereUpdateFrames = 0;
            Runner.Frames(2);
            Assert.Equal(2, sphere.sphereUpdateFrames);
            // After the reset the count stays at 2, showing no routine survived.
            sphere.ResetSphere();
            Runner.Frames(2);
            Assert.Equal(2, sphere.sphereUpdateFrames);
            // ResetSphere's two stops by name are expected; a body without them is refused.
            Assert.Throws<NotSupportedException>(() => Call(typeof(PqsCoroutineLifetime), "BindCoroutineHandles",
                Body(typeof(PQS), "StartSphere"), AccessTools.DeclaredMethod(typeof(PQS), "ResetSphere")));
            UnityEngine.Object.Destroy(sphere.gameObject);
        }

        [Fact]
        public void FlightMusicKeepsOnePlaylistAndStopsItOnReset()
        {
            Session.Start();
            Assert.True(Session.Logged("[StockOverEngineering] Flight music coroutine lifetime installed."));
            var music = new GameObject("music").AddComponent<MusicLogic>();
            // Calling twice must leave a single playlist. Two frames then play two tracks rather
            // than four.
            music.FlightSpaceMusic();
            music.FlightSpaceMusic();
            music.flightTracksPlayed = 0;
            Runner.Frames(2);
            Assert.Equal(2, music.flightTracksPlayed);
            // The reset must stop the playlist, so no tracks are added over the next two frames.
            music.ResetFlightValues();
            Runner.Frames(2);
            Assert.Equal(2, music.flightTracksPlayed);
            Assert.Throws<NotSupportedException>(() => Call(typeof(FlightMusicLifetime), "BindFlightPlaylist", Body(typeof(MusicLogic), "ResetFlightValues")));
            UnityEngine.Object.Destroy(music.gameObject);
        }

        [Fact]
        public void EngineerSectionSubscriptionsAreRetired()
        {
            Session.Start();
            Assert.True(Session.Logged("[RALNOTRA KerbalEngineer] Section subscription retirement installed."));
            // Created before any flight scene, so it subscribes to the size event without ever
            // being in the section library.
            var listener = new SectionModule { Name = "listener" };
            // Two flight and menu round trips, so sections get replaced and destroyed at least
            // once.
            for (int i = 0; i < 2; i++) {
                Runner.LoadScene(GameScenes.FLIGHT);
                Runner.LoadScene(GameScenes.MAINMENU);
            }
            Assert.Contains(Session.Lines("[RALNOTRA KerbalEngineer] Retired "), line => line.EndsWith(" replaced section subscriptions."));
            Assert.True(Session.Logged("[RALNOTRA KerbalEngineer] Retired 1 destroyed display subscriptions."));
            // Reads the static event's backing delegate by reflection to list every handler still
            // subscribed.
            var handlers = ((Delegate)typeof(GuiDisplaySize).GetField("OnSizeChanged", All).GetValue(null)).GetInvocationList();
            var current = SectionLibrary.StockSections.Concat(SectionLibrary.CustomSections).Cast<object>().ToList();
            // A section that listened before flight started and was never in the library is kept.
            Assert.Contains(handlers, h => h.Target == listener);
            // Every surviving handler is either the outside listener or a section the library
            // holds now.
            Assert.All(handlers, h => Assert.True(h.Target == listener || current.Contains(h.Target)));
            // Removes the listener so later tests start with only library sections subscribed.
            typeof(GuiDisplaySize).GetEvent("OnSizeChanged").RemoveEventHandler(null, new Action(listener.OnSizeChanged));
        }

        [Fact]
        public void EngineerSettingsReuseTheirSerializerAndWriteTheSameFile()
        {
            Session.Start();
            Assert.True(Session.Logged("[RALNOTRA KerbalEngineer XML] Settings serializer reuse installed."));
            Type lifetime = Plugin("KerbalOverEngineering.KerbalEngineerSettingsLifetime");
            FieldInfo hits = lifetime.GetField("cacheHits", All);
            string file = Path.Combine(SettingHandler.SettingsDirectory, "StockModsTest.xml");
            var types = new[] { typeof(int) };
            // The first Load and Save fill the serializer cache before the hit count is read.
            var handler = SettingHandler.Load("StockModsTest.xml", types);
            handler.Set("Size", 3);
            handler.Save();
            int before = (int)hits.GetValue(null);
            SettingHandler.Load("StockModsTest.xml", types).Save();
            // The second Load and Save between them add two cache hits.
            Assert.Equal(before + 2, (int)hits.GetValue(null));
            using (var stream = new MemoryStream()) {
                // A freshly built serializer with the same extra types must write exactly the
                // bytes found in the file.
                new XmlSerializer(typeof(SettingHandler), types).Serialize(stream, handler);
                Assert.Equal(stream.ToArray(), File.ReadAllBytes(file));
            }
            File.Delete(file);
            // A body without a serializer construction is refused.
            Assert.Throws<InvalidOperationException>(() => Call(lifetime, "ReuseSerializerConstructor", Body(typeof(SettingHandler), "Save")));
        }

        [Fact]
        public void ShineFixWatchesOfDestroyedPartsAreRetired()
        {
            Session.Start();
            Assert.True(Session.Logged("[RALNOTRA ShineFix Interior] Watcher retirement installed."));
            // Starting in MAINMENU means the next scene load unloads it and triggers retirement.
            Runner.LoadScene(GameScenes.MAINMENU);
            // This part lives in the scene, so it is destroyed by the scene change. Its colour
            // changer gives it a colour state to retire.
            var lit = new GameObject("lit").AddComponent<Part>();
            var changer = lit.gameObject.AddComponent<ModuleColorChanger>();
            lit.Modules.Add(changer);
            var kept = new GameObject("kept").AddComponent<Part>();
            // Survives scene loads, so its watch must stay.
            UnityEngine.Object.DontDestroyOnLoad(kept.gameObject);
            InteriorEvents.current.Watch(lit);
            InteriorEvents.current.Watch(kept);
            Runner.LoadScene(GameScenes.SPACECENTER);
            Assert.True(Session.Logged("[RALNOTRA ShineFix Interior] Retired 1 part watches and 1 colour states, 1 dirty and 0 crew refresh entries after unloading MAINMENU."));
            var watches = (IDictionary)typeof(InteriorEvents).GetField("watches", All).GetValue(InteriorEvents.current);
            // The live part's watch is kept.
            Assert.Equal(new object[] { kept }, watches.Keys.Cast<object>().ToArray());
            // Unwatches and destroys the kept part, then returns to MAINMENU, so later tests start
            // where this one did.
            InteriorEvents.current.Unwatch(kept);
            UnityEngine.Object.Destroy(kept.gameObject);
            Runner.LoadScene(GameScenes.MAINMENU);
        }

        [Fact]
        public void AbsentIntegrationMasksLoadOnFirstLookup()
        {
            Session.Start();
            // One mask belongs to an integration that is not installed, the other to one that is.
            const string absent = "000_ShineFixDynamic/NearFutureProps/Masks/LampGlow";
            const string present = "000_ShineFixDynamic/KerbalEngineer/Masks/ReadoutGlow";
            // The boot's fast load wrote the texture cache; arm again as a start with that cache does.
            Type masks = typeof(Ralnotra.Loading.ShineFixDormantMasks);
            // Clearing both static tables and removing the Harmony id lets a new component arm
            // from scratch, as a start with an existing cache would.
            foreach (string name in new[] { "Eligible", "Cached" }) ((IDictionary)masks.GetField(name, All).GetValue(null)).Clear();
            new Harmony("ralnotra.shinefix.dormant-masks").UnpatchAll("ralnotra.shinefix.dormant-masks");
            new GameObject("masks").AddComponent<Ralnotra.Loading.ShineFixDormantMasks>();
            Assert.True(Session.Logged("[RALNOTRA ShineFix Masks] Armed 2 images in 1 absent integrations."));
            GameDatabase database = GameDatabase.Instance;
            // The configs are kept, the root is rebuilt from GameData, and the configs are put
            // back. Only textures are reloaded.
            List<UrlDir.UrlConfig> configs = database.root.AllConfigs;
            database.root = UrlDir.CreateRoot(Path.Combine(Session.GameRoot, "GameData"));
            database.root.AllConfigs = configs;
            // Both texture lists are emptied so the loader has to load every texture again.
            database.databaseTexture.Clear();
            ((IDictionary)typeof(KSPCFFastLoader).GetField("texturesByUrl", All).GetValue(null)).Clear();
            // FastAssetLoader is private, so it is started by reflection on the loader's own
            // instance; three frames give it time to finish.
            KSPCFFastLoader.loader.StartCoroutine((IEnumerator)typeof(KSPCFFastLoader).GetMethod("FastAssetLoader", All).Invoke(KSPCFFastLoader.loader, null));
            Runner.Frames(3);
            Assert.DoesNotContain(database.databaseTexture, t => t.name == absent);
            // The masks of an installed integration are not deferred.
            Assert.Contains(database.databaseTexture, t => t.name == present);
            // Asking for the deferred mask by name loads it then, as an 8×8 DXT5 texture.
            Texture2D texture = database.GetTexture(absent, false);
            Assert.Equal((8, 8, TextureFormat.DXT5), (texture.width, texture.height, texture.format));
            Assert.True(Session.Logged("[RALNOTRA ShineFix Masks] Loaded on demand " + absent));
        }

        [Fact]
        public void PlumeStopSkipsDestroyedLayers()
        {
            Session.Start();
            Assert.True(Session.Logged("[RALNOTRA KerbalFX] Installed the impact-puff shutdown guard."));
            var field = new GameObject("plume").AddComponent<VolumetricPlumeField>();
            // Destroys the dust layer at once, so StopImmediate meets a destroyed layer. The
            // remaining layers must still stop.
            UnityEngine.Object.DestroyImmediate(field.dust.gameObject);
            field.StopImmediate();
            Assert.False(field.core.isPlaying);
            Assert.False(field.debris.isPlaying);
            // A stop body without the three layer stops is refused.
            Assert.Throws<NotSupportedException>(() => Call(typeof(Ralnotra.Loading.ImpactPuffLifetime), "GuardStops",
                Body(typeof(VolumetricPlumeField), "OnDestroy")));
            UnityEngine.Object.Destroy(field.gameObject);
        }

        /// <summary>
        /// The smallest section module, enough for Draw to accept.
        /// </summary>
        private sealed class Section : KerbalEngineer.Unity.Flight.ISectionModule { public string Name => "test"; }

        [Fact]
        public void GravityReadoutIsSkippedWithoutVesselOrBody()
        {
            Session.Start();
            Assert.True(Session.Logged("[RALNOTRA Engineer] Installed the gravity readout scene guard."));
            var readout = new BodyGravity();
            // With no active vessel or body, drawing leaves the value empty instead of throwing.
            readout.Draw(new Section());
            Assert.Equal("", readout.Value);
            var globals = new GameObject("FlightGlobals").AddComponent<FlightGlobals>();
            globals.activeVessel = new GameObject("ship").AddComponent<Vessel>();
            globals.activeVessel.vesselName = "ship";
            globals.activeVessel.mainBody = FlightGlobals.currentMainBody = new GameObject("Kerbin").AddComponent<CelestialBody>();
            FlightGlobals.currentMainBody.Radius = 600000.0;
            // 3.5316e12 divided by 600000² is 9.81, the value the expected string carries.
            FlightGlobals.currentMainBody.gravParameter = 3.5316e12;
            try {
                // A readout drawn without a section is still refused.
                readout.Draw(null);
                Assert.Equal("", readout.Value);
                readout.Draw(new Section());
                Assert.Equal("9.81m/s² at ship", readout.Value);
            } finally {
                // Clears the static main body before destroying the objects, so later tests see no
                // leftover body.
                FlightGlobals.currentMainBody = null;
                UnityEngine.Object.Destroy(globals.activeVessel.mainBody.gameObject);
                UnityEngine.Object.Destroy(globals.activeVessel.gameObject);
                UnityEngine.Object.Destroy(globals.gameObject);
            }
        }
    }
}
