// Stock texture residency and asset memory (029, 024, 035, 048), driven through the host
// stand-in's stock world (stubs/Host/StockWorld.cs).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    [Collection("Game")]
    public class TextureTests
    {
        /// <summary>
        /// Polls done, running one frame and sleeping 10 ms between checks, until it is true or the
        /// time runs out. It does not fail on a timeout; the asserts after it do.
        /// </summary>
        private static void RunFor(double seconds, Func<bool> done)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < until) { Host.Runner.Frames(1); Thread.Sleep(10); }
        }

        [Fact]
        public void ScaledTexturesRetireInFlightAndReturnWhenDrawn()
        {
            Session.Start();
            Assert.True(Session.Logged("[RALNOTRA Stock Texture Residency] Independent stock path active"));
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            Assert.True(Session.Logged("[QUAMEVIK PQS Far Build] Kerbin pendingRoots=6"));
            Material duna = StockWorld.DunaRenderer.sharedMaterial;
            // In flight, Duna's scaled texture has been taken off the material and is no longer
            // resident.
            Assert.Null(duna.GetTexture("_MainTex"));
            Assert.False(UnityEngine.Object.IsResident(StockWorld.Duna));
            // Duna's scaled body comes out of the deactivator: restored before the camera culls.
            GameObject deactivator = StockWorld.DunaRenderer.transform.parent.gameObject;
            // Keeps the deactivator active for two frames and then turns it off. The texture must
            // be back in place by then.
            deactivator.SetActive(true);
            Host.Runner.Frames(2);
            deactivator.SetActive(false);
            Assert.Same(StockWorld.Duna, duna.GetTexture("_MainTex"));
            Assert.True(UnityEngine.Object.IsResident(StockWorld.Duna));
            Assert.True(Session.Logged("restored Duna00 reason=renderer"));
            // An index entry whose asset file this build lacks is kept as it is.
            Assert.True(Session.Logged("kept original texture; source range differs: Eve00"));
            // Returns to the main menu so the next test starts where boot left things.
            Host.Runner.LoadScene(GameScenes.MAINMENU);
        }

        [Fact]
        public void PartTexturesRetireAtTheSpaceCenterAndReloadOnLookup()
        {
            Session.Start();
            Host.Runner.LoadScene(GameScenes.SPACECENTER);
            // The first loaded part's renderer. Passing true includes inactive children.
            Material engine = PartLoader.LoadedPartsList[0].partPrefab.GetComponentInChildren<Renderer>(true).sharedMaterial;
            Assert.Null(engine.GetTexture("_MainTex"));
            Assert.True(Session.Logged("[QUAMEVIK Dormant Part Textures] retired=1"));
            // A lookup by name reads the DDS file again before the database answers.
            Texture2D reloaded = GameDatabase.Instance.GetTexture("Squad/Parts/Engine/engineA/model000", false);
            Assert.NotNull(reloaded);
            Assert.Same(reloaded, engine.GetTexture("_MainTex"));
            // The reloaded texture keeps the DXT5 format read from the file.
            Assert.Equal(TextureFormat.DXT5, reloaded.format);
            // A texture name nothing retired is left to the database.
            Assert.Null(GameDatabase.Instance.GetTexture("Squad/Parts/Engine/engineA/missing", false));
            Host.Runner.LoadScene(GameScenes.MAINMENU);
        }

        [Fact]
        public void UnusedFallbackAtlasUnloadsInFlightAndReturnsForAGlyph()
        {
            Session.Start();
            // The handler samples once, four seconds into a flight, which the flight visits of other
            // tests may have used up: the residency gets a fresh handler (the atlas back first).
            TMP_FontUtilities.SearchForGlyph(TMP_Settings.defaultFontAsset, 0x3042, out TMP_Glyph _);
            var residency = (MonoBehaviour)UnityEngine.Object.FindObjectOfType(typeof(RalnotraStockTextureStartup));
            var fonts = residency.GetType().GetField("fonts", Session.Any);
            // Disposes the old handler, passing false.
            fonts.FieldType.GetMethod("Dispose", Session.Any).Invoke(fonts.GetValue(residency), new object[] { false });
            // Builds a new handler through its constructor, which may be non-public, from the
            // residency and a Harmony instance with its own id.
            fonts.SetValue(residency, Activator.CreateInstance(fonts.FieldType, Session.Any, null, new object[] { residency, new HarmonyLib.Harmony("tests.fallback-atlas") }, null));
            // Counts the lines already logged, so the wait below looks only for a new one.
            int sampled = Session.Lines("[QUAMEVIK Fallback Atlas] retired=").Length;
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            // Waits up to eight seconds, which covers a sample taken four seconds into the flight.
            RunFor(8, () => Session.Lines("[QUAMEVIK Fallback Atlas] retired=").Length > sampled);
            TMP_FontAsset fallback = StockWorld.Fallback;
            Assert.Null(fallback.atlas);
            Assert.Contains("retired=1", Session.Lines("[QUAMEVIK Fallback Atlas] retired=").Last());
            // The default font is in the foreground and keeps its atlas.
            Assert.NotNull(TMP_Settings.defaultFontAsset.atlas);
            // A glyph found only in the fallback font makes the search return that font and
            // restore its atlas and material texture.
            TMP_FontAsset owner = TMP_FontUtilities.SearchForGlyph(TMP_Settings.defaultFontAsset, 0x3042, out TMP_Glyph glyph);
            Assert.Same(fallback, owner);
            Assert.NotNull(fallback.atlas);
            Assert.Same(fallback.atlas, fallback.material.mainTexture);
            Assert.True(Session.Logged("[QUAMEVIK Fallback Atlas] restored NotoSansCJKjp-Regular SDF"));
            Host.Runner.LoadScene(GameScenes.MAINMENU);
        }

        [Fact]
        public void CatalogueAdmissionDropsBlacklistedIdentitiesAndTheirMipRelatives()
        {
            Session.Start();
            string dir = Path.Combine(Path.GetTempPath(), "admission-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Three 64-character digests, one for each catalogue row.
            string a = new string('a', 64), b = new string('b', 64), c = new string('c', 64);
            // The blacklist holds a comment, one entry with the sha256: prefix, and one bare
            // digest.
            File.WriteAllLines(Path.Combine(dir, "texture-cache-blacklist.txt"), new[] { "# stock", "sha256:" + a, b });
            // The lineage row links a to b, so b is dropped as a's mip relative even though its
            // own blacklist entry is bare.
            File.WriteAllLines(Path.Combine(dir, "stock-mip-lineage.tsv"), new[] { a + "\t" + b });
            File.WriteAllLines(Path.Combine(dir, "stock-render-texture-catalog.tsv"), new[] { "x\t1\t" + a, "y\t2\t" + b, "z\t3\t" + c });
            string admitted = RalnotraStockTextureCatalogAdmission.CatalogPath(dir, "stock-render-texture-catalog.tsv");
            // Only the row for c, which is neither blacklisted nor a relative, is admitted.
            Assert.Equal(new[] { "z\t3\t" + c }, File.ReadAllLines(admitted));
            Assert.True(Session.Logged("[RALNOTRA Texture Admission] stock-render-texture-catalog.tsv: rejected 2 exact identities"));
            // A bare digest is not an exact sha256: identity and is ignored.
            Assert.True(Session.Logged("[RALNOTRA Texture Admission] Ignored 1 entries without an exact sha256: identity."));
            // Cleanup deletes the admitted catalogue it wrote.
            RalnotraStockTextureCatalogAdmission.Cleanup();
            Assert.False(File.Exists(admitted));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PartTextureMemoryArchivesInTheStockGameAndRefusesWithMods()
        {
            Session.Start();
            // The session's own game data makes the feature refuse. The --stock run below must
            // install it instead.
            Assert.True(Session.Logged("[QUAMEVIK AssetLifetime] part_texture_memory=Stock part texture ownership is not exclusive"));
            string log = Session.RunHost(Session.GameRoot, "--stock");
            Assert.Contains("[QUAMEVIK AssetLifetime] part_texture_memory=Installed", log);
            Assert.Contains("[QUAMEVIK PartTextureMemory] textures=1 saved_bytes=16384", log);
            // No exception line in the stock log may mention Texture.
            Assert.DoesNotContain(log.Split('\n'), line => line.StartsWith("[EXC") && line.Contains("Texture"));
        }

        [Fact]
        public void VerifiedFontAtlasMemoryRefusesWithoutBcrypt()
        {
            Session.Start();
            byte[] atlas = new byte[2048 * 2048];
            string manifest = Path.Combine(Session.PluginData, "font-atlases.tsv");
            // The manifest row holds the atlas name, its width and height, and the uppercase hex
            // SHA-256 of a 2048×2048 byte buffer.
            File.WriteAllText(manifest, "NotoSansCJKjp-Regular SDF Atlas\t2048\t2048\t" + Convert.ToHexString(SHA256.HashData(atlas)) + "\n");
            try {
                // Runs the host without --stock, so the manifest above is read and the atlas is
                // refused with a DllNotFoundException.
                string log = Session.RunHost(Session.GameRoot);
                Assert.Contains("[RALNOTRA Fonts] NotoSansCJKjp-Regular SDF Atlas: System.DllNotFoundException", log);
            } finally { File.Delete(manifest); }
        }

        [Fact]
        public void NativeTextureCacheAndMonoBudgetRefuseOffWindows()
        {
            Session.Start();
            // Boot on this platform must log both refusals.
            Assert.True(Session.Logged("[QUAMEVIK TextureCache] Unable to load shared library 'kernel32.dll'"));
            Assert.True(Session.Logged("[QUAMEVIK Mono Load] Could not find a part of the path"));
        }

        [Fact]
        public void MapsOfTheNextBodyArePreloadedBeforeArrival()
        {
            Session.Start();
            // The Mun's sphere carries Kopernicus's on-demand handler for its height map (KopernicusPack).
            CelestialBody mun = FlightGlobals.GetBodyByName("Mun");
            // The on-demand handler sits among the children of the Mun's PQS.
            var handler = mun.pqsController.GetComponentInChildren<Kopernicus.OnDemand.PQSMod_OnDemandHandler>();
            // Counts the prewarm lines logged for the Mun.
            int Cued() => Session.Lines("[QUAMEVIK PQS map prewarm] Mun submittedMs=").Length;
            int before = Cued();
            // Flight starts with the vessel's next patch in the Mun's sphere of influence a few seconds ahead.
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            // The sphere is still inactive, yet exactly one prewarm was cued and an unload is
            // pending.
            Assert.False(mun.pqsController.isActive);
            Assert.Equal(before + 1, Cued());
            Assert.True(handler.unloadPending);
            handler.LoadMapSOs();
            // Loading fills a 128×64 map, giving 8192 as its size.
            Assert.Equal(128 * 64, handler.map.Size);
            // An active sphere is not preloaded again.
            mun.pqsController.isActive = true;
            FlightGlobals.ActiveVessel.orbit.nextPatch = null;
            Host.Runner.Frames(8);
            // Sets a next patch into the Mun's sphere of influence two seconds ahead while the
            // sphere is active. The count must stay unchanged.
            FlightGlobals.ActiveVessel.orbit.nextPatch = new Orbit { referenceBody = mun, StartUT = Planetarium.GetUniversalTime() + 2d };
            Host.Runner.Frames(16);
            Assert.Equal(before + 1, Cued());
            // Restores the sphere and the orbit before leaving flight, so later tests start clean.
            mun.pqsController.isActive = false;
            FlightGlobals.ActiveVessel.orbit.nextPatch = null;
            Host.Runner.LoadScene(GameScenes.MAINMENU);
        }

        [Fact]
        public void LandmarksOfOtherBodiesRetireUntilTheirLodTurnsOn()
        {
            Session.Start();
            // Builds a city that survives scene loads, with an inactive LOD0 child. That child's
            // material holds a 1024×1024 DXT5 texture.
            PQSCity City(string body, string texture)
            {
                var city = new GameObject(body + " city").AddComponent<PQSCity>();
                UnityEngine.Object.DontDestroyOnLoad(city.gameObject);
                city.celestialBody = FlightGlobals.GetBodyByName(body);
                var lod = new GameObject(body + " city LOD0");
                lod.transform.SetParent(city.transform, false);
                lod.SetActive(false);
                var walls = new Texture2D(1024, 1024, TextureFormat.DXT5, 1, false) { name = texture };
                // The second argument makes the texture no longer readable from script.
                walls.Apply(false, true);
                UnityEngine.Object.MarkPersistent(walls);
                var material = new Material(Shader.Find("KSP/Scenery/Diffuse")) { name = texture };
                material.SetTexture("_MainTex", walls);
                lod.AddComponent<MeshRenderer>().sharedMaterial = material;
                city.lod = new[] { new PQSCity.LODRange { renderers = new[] { lod } } };
                return city;
            }
            PQSCity duna = City("Duna", "DunaBase_Walls");
            PQSCity kerbin = City("Kerbin", "KSC2_Walls");
            Host.Runner.LoadScene(GameScenes.FLIGHT);
            Material dunaWalls = duna.lod[0].renderers[0].GetComponent<Renderer>().sharedMaterial;
            Assert.Null(dunaWalls.GetTexture("_MainTex"));
            // Scenery of the body the vessel is at stays.
            Assert.NotNull(kerbin.lod[0].renderers[0].GetComponent<Renderer>().sharedMaterial.GetTexture("_MainTex"));
            // Turning the LOD on restores the texture at once, with no frame in between.
            duna.lod[0].SetActive(true);
            Assert.Equal("DunaBase_Walls", dunaWalls.GetTexture("_MainTex").name);
            Assert.True(Session.Logged("restored DunaBase_Walls reason=city LOD"));
            Host.Runner.LoadScene(GameScenes.MAINMENU);
            // Removes both cities, since DontDestroyOnLoad would otherwise keep them for later
            // tests.
            UnityEngine.Object.Destroy(duna.gameObject);
            UnityEngine.Object.Destroy(kerbin.gameObject);
        }
    }
}
