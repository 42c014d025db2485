// Terrain, loading, rendering and crew payloads (JOBS.md P15-P26): each row as Bootstrap
// installed it at the main menu, its effect on input made here, and one case its own code refuses.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using CommNet;
using Host;
using KSP.UI.Screens;
using KSP.UI.Screens.Flight;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    [Collection("Game")]
    public class TerrainLoadingTests
    {
        /// <summary>
        /// Reaches public and private members, both instance and static, so Field and Subscribers
        /// can read the internal fields of stock types.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Feature types are looked up by assembly and type name, and Call then invokes their
        /// static members, such as Install and Applications, through reflection.
        /// </summary>
        private static Type Payload(string assembly, string type) => Session.Loaded(assembly, type);
        private static object Call(Type type, string method, params object[] args) => Session.Call(type, method, args);
        /// <summary>
        /// Looks the field up on the owner's runtime type, not on T. A name that matches no field
        /// makes GetField return null, and the GetValue call then throws. A field whose value is
        /// not a T fails the cast.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Any).GetValue(owner);
        /// <summary>
        /// Counts the handlers on a game event by reading its private events list. Tests take this
        /// count before and after creating or destroying an object, to see that exactly one handler
        /// was added and then removed.
        /// </summary>
        private static int Subscribers(object gameEvent) => ((IList)gameEvent.GetType().GetField("events", Any).GetValue(gameEvent)).Count;
        /// <summary>
        /// Gives each repeated Install call a fresh path in the temp directory. The GUID's N format
        /// is 32 hex digits with no dashes, so two calls never share a file.
        /// </summary>
        private static string Temp() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tsv");

        /// <summary>
        /// An empty subclass with the same map data. It gives the reference result that the other
        /// atlas must match.
        /// </summary>
        private sealed class StockAtlas : CBTextureAtlasSO { }

        [Fact]
        public void AtlasBlendEqualsTheStockBlend()
        {
            Session.Start();
            // A fixed seed makes both the map bytes and the sample points the same on every run.
            var random = new System.Random(7);
            // One byte per channel for a 64×32 RGB map, which is 6144 bytes.
            var data = new byte[64 * 32 * 3];
            random.NextBytes(data);
            var map = ScriptableObject.CreateInstance<CBTextureAtlasSO>();
            var stock = ScriptableObject.CreateInstance<StockAtlas>();
            map.CreateMap(MapSO.MapDepth.RGB, "atlas", 64, 32, data);
            stock.CreateMap(MapSO.MapDepth.RGB, "atlas", 64, 32, data);
            Type feature = Payload("AtlasBlendFeature", "AtlasBlendFeature");
            long before = (long)Call(feature, "Applications");
            for (int i = 0; i < 50; i++) {
                // NextDouble is in [0,1), so x and y fall in [-1,2). The samples therefore land
                // outside the 0..1 range as well as inside it.
                double x = random.NextDouble() * 3 - 1, y = random.NextDouble() * 3 - 1;
                var direct = map.GetPixelCBTextureAtlasPoint(x, y);
                var expected = stock.GetPixelCBTextureAtlasPoint(x, y);
                // Both the atlas indices and their strengths must match exactly, not just
                // approximately.
                Assert.Equal(expected.TextureAtlasIndices, direct.TextureAtlasIndices);
                Assert.Equal(expected.TextureAtlasStrengths, direct.TextureAtlasStrengths);
            }
            // The counter grows by exactly 50 over 100 lookups, so only one lookup of each pair
            // passes through the feature.
            Assert.Equal(before + 50, (long)Call(feature, "Applications"));
            // The session already installed the feature at boot, so a second Install returns the
            // refusal text instead of installing again.
            Assert.Equal("Stock atlas blending or rounding is unavailable or already patched", Call(feature, "Install"));
        }

        [Fact]
        public void GreyMapsArePackedAndReadTheSameBytes()
        {
            Session.Start();
            // Boot must have logged the install, with the count of maps it handled.
            Assert.True(Session.Logged("[StockOverEngineering] maps-cached Installed 3 maps"));
            string[] rows = File.ReadAllLines(Path.Combine(Session.PluginData, "packed-maps.tsv"));
            // The manifest needs a Kerbin_height row whose second field is exactly 2097152.
            // Ordinal comparison matches bytes without culture rules.
            Assert.Contains(rows, row => row.StartsWith("Kerbin_height\t2097152\t", StringComparison.Ordinal));
            MapSO height = Resources.FindObjectsOfTypeAll<MapSO>().Single(m => m.MapName == "Kerbin_height");
            // Once the map is installed, its raw byte array is gone, so pixel reads no longer come
            // from _data.
            Assert.Null(Field<byte[]>(height, "_data"));
            var packed = new byte[height.Width * height.Height];
            // Copies every pixel in row-major order, at index x + y × width, through the packed
            // getter.
            for (int y = 0; y < height.Height; y++)
                for (int x = 0; x < height.Width; x++) packed[x + y * height.Width] = height.GetPixelByte(x, y);
            // Size must equal width × height, which is one byte per pixel.
            Assert.Equal(packed.Length, height.Size);
            // A writer expands the map first, so the raw bytes are back and equal what the packed reads gave.
            height.SetPixel(0, 0, packed[0]);
            Assert.Equal(packed, Field<byte[]>(height, "_data"));
            // The feature is already installed, so a repeat Install is refused.
            Assert.Equal("Stock map getter unavailable or already owned",
                Call(Payload("GreyMapFeature", "GreyMapFeature"), "Install", Temp()));
        }

        [Fact]
        public void DormantQuadBuffersAreFreedAndRestored()
        {
            Session.Start();
            string[] rows = File.ReadAllLines(Path.Combine(Session.PluginData, "pqs-pool.tsv"));
            // rows[1] is the first row after the header.
            Assert.StartsWith("64\t64\t345600\t", rows[1]);
            // Quads dormant since the install hold empty arrays; quads the terrain spheres gave back
            // keep the arrays they were built with.
            var pool = Field<System.Collections.Generic.Stack<PQ>>(PQSCache.Instance, "cachePQUnassigned");
            // A quad counts as dormant when its vertex array is empty.
            var dormant = pool.Where(quad => quad.verts.Length == 0).ToList();
            Assert.NotEmpty(dormant);
            // A dormant quad must hold no normals either.
            Assert.All(dormant, quad => Assert.Empty(quad.vertNormals));
            // Handed out by GetQuad, a dormant quad gets its own copy of the cache arrays the job kept.
            object buffers = Payload("PqsDormantFeature", "PqsDormantFeature").GetField("buffers", Any).GetValue(null);
            var others = new System.Collections.Generic.List<PQ>();
            PQ handed;
            while (!dormant.Contains(handed = PQSCache.Instance.GetQuad())) others.Add(handed);
            // The quads drawn along the way are handed back through DestroyQuad, so the pool is
            // not drained for later tests.
            others.ForEach(PQSCache.Instance.DestroyQuad);
            Assert.Equal(Field<Vector3[]>(buffers, "vertices"), handed.verts);
            Assert.Equal(Field<Vector3[]>(buffers, "normals"), handed.vertNormals);
            // The contents are equal but the instance differs, which shows the handed quad
            // received a copy and not the shared array.
            Assert.NotSame(Field<Vector3[]>(buffers, "vertices"), handed.verts);
            Assert.Equal("PQS pool unavailable or owned by another plugin",
                Call(Payload("PqsDormantFeature", "PqsDormantFeature"), "Install", Temp()));
        }

        [Theory]
        [InlineData("[StockOverEngineering] thermal-corners AVX2 occlusion kernel unavailable")]
        [InlineData("[StockOverEngineering] thermal-basis Expected StockOverEngineering AVX2 projector owner")]
        [InlineData("[StockOverEngineering] prefab-fx-unused-velocity Unrecognized Unity particle getter implementation")]
        [InlineData("[StockOverEngineering] vertex-bindings failed: System.Reflection.TargetInvocationException")]
        public void GatedRowsLogTheirRefusal(string line)
        {
            Session.Start();
            Assert.True(Session.Logged(line));
        }

        [Fact]
        public void CommNetVesselRemovesItsFocusHandlerOnDestroy()
        {
            Session.Start();
            // Takes a baseline, because the session and earlier tests may already hold handlers on
            // this event.
            int before = Subscribers(GameEvents.onPlanetariumTargetChanged);
            var module = new GameObject("commnet").AddComponent<CommNetVessel>();
            // One frame lets the new component start and subscribe.
            Runner.Frames(1);
            Assert.Equal(before + 1, Subscribers(GameEvents.onPlanetariumTargetChanged));
            // Destroy is deferred to the end of the frame in Unity, so the next frame must run
            // before the count can drop.
            UnityEngine.Object.Destroy(module.gameObject);
            Runner.Frames(1);
            Assert.Equal(before, Subscribers(GameEvents.onPlanetariumTargetChanged));
            Assert.Equal("CommNetVessel.OnDestroy is unavailable or another plugin owns its lifecycle",
                Call(Payload("CommNetEventLifetime", "CommNetEventLifetime"), "Install", Temp()));
        }

        [Fact]
        public void MapViewAndStageGroupCallbacksAreRemovedOnDestroy()
        {
            Session.Start();
            // Takes a baseline of the Normal-stage late-update callbacks before the components
            // exist.
            int late = TimingManager.LateUpdateCount(TimingManager.TimingStage.Normal);
            int atmosphere = Subscribers(GameEvents.onDeltaVAppAtmosphereChanged), items = Subscribers(GameEvents.onDeltaVAppInfoItemsChanged);
            var screen = new GameObject("screens");
            screen.AddComponent<MapView>();
            screen.AddComponent<StageGroup>();
            // Checked without running a frame: adding the components is enough to register the
            // callback.
            Assert.Equal(late + 1, TimingManager.LateUpdateCount(TimingManager.TimingStage.Normal));
            Assert.Equal(atmosphere + 1, Subscribers(GameEvents.onDeltaVAppAtmosphereChanged));
            // DestroyImmediate runs the teardown at once, so the counts can be checked with no
            // frame in between.
            UnityEngine.Object.DestroyImmediate(screen);
            Assert.Equal(late, TimingManager.LateUpdateCount(TimingManager.TimingStage.Normal));
            Assert.Equal(atmosphere, Subscribers(GameEvents.onDeltaVAppAtmosphereChanged));
            // The info-items event must end where it started.
            Assert.Equal(items, Subscribers(GameEvents.onDeltaVAppInfoItemsChanged));
            string again = (string)Call(Payload("SceneCallbackLifetime", "SceneCallbackLifetime"), "Install", Temp());
            // Only the start of the message is checked, for the MapView part of the returned text.
            Assert.StartsWith("MapView: MapView lifecycle unavailable or owned by another plugin", again);
        }

        [Fact]
        public void DeadPartSetSubscriptionsArePruned()
        {
            Session.Start();
            // Sets whose vessels died with an earlier test's scene are pruned at this load, not the next.
            Runner.LoadScene(GameScenes.SPACECENTER);
            var dead = new GameObject("dead vessel").AddComponent<Vessel>();
            var live = new GameObject("live vessel").AddComponent<Vessel>();
            // Only the live vessel survives the next scene load. The dead vessel's object is
            // destroyed before that load.
            UnityEngine.Object.DontDestroyOnLoad(live.gameObject);
            var deadSet = new PartSet(dead);
            var liveSet = new PartSet(live);
            UnityEngine.Object.Destroy(dead.gameObject);
            Runner.LoadScene(GameScenes.SPACECENTER);
            // Collects the originator of every handler on the resource-flow event. PartSets are
            // then found in this list by reference.
            var entries = ((IList)typeof(EventData<GameEvents.HostedFromToAction<PartResource, bool>>).GetField("events", Any)
                .GetValue(GameEvents.onPartResourceFlowStateChange)).Cast<object>().Select(e => Field<object>(e, "originator")).ToList();
            Assert.DoesNotContain(deadSet, entries);
            // A set whose vessel lives is kept.
            Assert.Contains(liveSet, entries);
            string last = File.ReadAllLines(Path.Combine(Session.PluginData, "partset-prune.tsv")).Last();
            Assert.StartsWith("scene-5\t1\t1\t", last);
            // Removes the vessel kept alive above and runs one frame so the destroy completes
            // before the next test.
            UnityEngine.Object.Destroy(live.gameObject);
            Runner.Frames(1);
        }

        [Fact]
        public void ConfigListsAreTrimmed()
        {
            Session.Start();
            string[] rows = File.ReadAllLines(Path.Combine(Session.PluginData, "config-storage.tsv"));
            // The header row must begin with the nodes and value_lists_trimmed columns.
            Assert.StartsWith("nodes\tvalue_lists_trimmed", rows[0]);
            // The first data row must start with three positive integers, none with a leading
            // zero.
            Assert.Matches(@"^[1-9][0-9]*\t[1-9][0-9]*\t[1-9][0-9]*\t", rows[1]);
            var values = Field<System.Collections.Generic.List<ConfigNode.Value>>(GameDatabase.Instance.root.AllConfigs[0].config.values, "values");
            // Count equal to Capacity means the list keeps no spare slots.
            Assert.Equal(values.Count, values.Capacity);
            Type feature = Payload("ConfigStorageCompactionFeature", "ConfigStorageCompactionFeature");
            // The result of this first extra call is not checked. Only the second must report that
            // nothing is left to trim.
            Call(feature, "Install", Temp());
            Assert.Equal("No safely trimmable lists", Call(feature, "Install", Temp()));
        }

        [Fact]
        public void StockFontAtlasesAreReleasedOnlyInTheStockGameData()
        {
            Session.Start();
            // Runs a second host over the game root with --stock and returns its log.
            string log = Session.RunHost(Session.GameRoot, "--stock");
            // Both the atlas count and the released bytes must be greater than zero.
            Assert.Matches(@"\[QUAMEVIK FontAtlasMemory\] atlases=[1-9][0-9]* released_bytes=[1-9]", log);
            Assert.Contains("[StockOverEngineering] static-font-atlas Installed", log);
            string foreign = Path.Combine(Session.GameRoot, "GameData", "ThirdPartyMod");
            // Another folder in GameData makes ownership non-exclusive, so Install must refuse.
            Directory.CreateDirectory(foreign);
            try {
                // The finally block removes the folder, which is still empty, so later tests see
                // the stock layout again.
                Assert.Equal("Stock font atlas ownership is not exclusive", Call(Payload("FontAtlasMemory", "FontAtlasMemory"), "Install"));
            } finally { Directory.Delete(foreign); }
        }

        [Fact]
        public void PortraitOverlayClearsAfterFirstRenderAndGalleryIsKept()
        {
            Session.Start();
            Assert.True(Session.Logged("[StockOverEngineering] crew-pause Installed"));
            // Builds a Kerbal with its own avatar camera and a crew record with the given roster
            // status.
            Kerbal Crew(string name, ProtoCrewMember.RosterStatus status)
            {
                var gameObject = new GameObject(name);
                var kerbal = gameObject.AddComponent<Kerbal>();
                kerbal.avatarCamera = gameObject.AddComponent<Camera>();
                kerbal.protoCrewMember = new ProtoCrewMember(name) { rosterStatus = status };
                return kerbal;
            }
            Kerbal jeb = Crew("Jebediah", ProtoCrewMember.RosterStatus.Assigned), lost = Crew("Lost", ProtoCrewMember.RosterStatus.Dead);
            // Two frames let the crew feature act on both Kerbals.
            Runner.Frames(2);
            Assert.Equal(Kerbal.States.BAILED_OUT, jeb.CurrentState);
            Assert.False(jeb.staticOverlay);
            // A crew member whose roster status is Dead keeps the overlay.
            Assert.Equal(Kerbal.States.DEAD, lost.CurrentState);

            // Kept so the finally block can restore it after a FlightGlobals component is added
            // below.
            FlightGlobals previous = FlightGlobals.fetch;
            var vessel = new GameObject("ship").AddComponent<Vessel>();
            // Adds a Part to the vessel's parts list and points the part back at that vessel.
            Part Seat(Vessel owner) { var part = new GameObject("seat").AddComponent<Part>(); part.vessel = owner; owner.parts.Add(part); return part; }
            Part a = Seat(vessel), b = Seat(vessel), other = Seat(new GameObject("other").AddComponent<Vessel>());
            var gallery = new GameObject("gallery").AddComponent<KerbalPortraitGallery>();
            var globals = new GameObject("globals").AddComponent<FlightGlobals>();
            try {
                globals.activeVessel = vessel;
                // A transfer between two parts of the active vessel only refreshes the gallery,
                // giving 0 rebuilds and 1 refresh.
                GameEvents.onCrewTransferred.Fire(new GameEvents.HostedFromToAction<ProtoCrewMember, Part>(jeb.protoCrewMember, a, b));
                Assert.Equal((0, 1), (gallery.rebuilds, gallery.refreshes));
                // A transfer to a part on another vessel rebuilds the gallery. The totals become 1
                // rebuild and 2 refreshes.
                GameEvents.onCrewTransferred.Fire(new GameEvents.HostedFromToAction<ProtoCrewMember, Part>(jeb.protoCrewMember, a, other));
                Assert.Equal((1, 2), (gallery.rebuilds, gallery.refreshes));
            } finally {
                FlightGlobals.fetch = previous;
                // Every object made here, including the second vessel through other.vessel, is
                // destroyed, and one frame lets the deferred destroys finish.
                foreach (var o in new UnityEngine.Object[] { globals.gameObject, gallery.gameObject, vessel.gameObject, other.vessel.gameObject, jeb.gameObject, lost.gameObject })
                    UnityEngine.Object.Destroy(o);
                Runner.Frames(1);
            }
        }
    }
}
