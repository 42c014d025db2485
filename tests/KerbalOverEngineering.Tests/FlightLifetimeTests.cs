// Flight lifetime and callback add-ons: each job through the host's flight scene, and
// one case each job's own code refuses.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using FerramAerospaceResearch.FARGUI.FARFlightGUI;
using HarmonyLib;
using Host;
using KSP.UI;
using KSP.UI.Screens.Flight;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    /// <summary>
    /// Sharing the "Game" collection makes xUnit run these tests one at a time, since they load
    /// scenes and read counters on the one game session.
    /// </summary>
    [Collection("Game")]
    public class FlightLifetimeTests
    {
        /// <summary>
        /// Covers every member kind, so private static counters and private instance members are
        /// both found.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public FlightLifetimeTests() => Session.Start();

        /// <summary>
        /// Plugin types are looked up by name at run time, and the tests never reference them at
        /// compile time.
        /// </summary>
        private static Type Plugin(string name) => Session.Loaded("KerbalOverEngineering", name);
        /// <summary>
        /// Reads static fields only (GetValue(null)); a misspelt name gives a null FieldInfo and a
        /// NullReferenceException.
        /// </summary>
        private static object Get(string type, string field) => Plugin(type).GetField(field, Any).GetValue(null);
        /// <summary>
        /// The cast requires the counter field to hold an int.
        /// </summary>
        private static int Count(string type, string field) => (int)Get(type, field);
        private static object Call(string type, string method, params object[] args) => Session.Call(Plugin(type), method, args);

        private static Vessel Fly()
        {
            Runner.LoadScene(GameScenes.FLIGHT);
            return FlightGlobals.ActiveVessel;
        }

        /// <summary>
        /// The frames after the scene load let Unity's end-of-frame destruction finish before the
        /// tests check for destroyed objects.
        /// </summary>
        private static void Leave()
        {
            Runner.LoadScene(GameScenes.MAINMENU);
            Runner.Frames(3);
        }

        /// <summary>Entries of a GameEvents list whose subscriber is a destroyed Unity object.</summary>
        private static int DeadSubscribers(object gameEvent) =>
            ((IList)gameEvent.GetType().GetField("events", Any).GetValue(gameEvent)).Cast<object>()
                .Select(e => e.GetType().GetField("originator").GetValue(e))
                .Count(o => o is UnityEngine.Object u && !ReferenceEquals(u, null) && u == null);

        /// <summary>
        /// Patches ModuleCargoPart.OnStart under a second Harmony id, runs the check, and always
        /// removes that id in finally, so later tests find the target unpatched.
        /// </summary>
        private static void ForeignPatch(Action<MethodInfo> check)
        {
            MethodInfo target = AccessTools.DeclaredMethod(typeof(ModuleCargoPart), "OnStart");
            var foreign = new Harmony("tests.foreign-owner");
            foreign.Patch(target, postfix: new HarmonyMethod(typeof(FlightLifetimeTests), nameof(Nothing)));
            try { check(target); } finally { foreign.UnpatchAll("tests.foreign-owner"); }
        }
        /// <summary>
        /// An empty postfix whose only job is to make the foreign patch exist.
        /// </summary>
        private static void Nothing() { }

        [Fact]
        public void ResourceLifetimeReleasesPartMaterialsOverlayCamerasAndColliders()
        {
            Vessel vessel = Fly();
            // The counters are read before the flight ends, so the asserts check only what leaving
            // this flight adds.
            int materials = Count("StockOverEngineering.FlightResourceLifetime", "materialsReleased");
            int colliders = Count("StockOverEngineering.FlightResourceLifetime", "collidersReleased");
            Material variant = vessel.rootPart.baseVariant.Materials[0];
            // The pod's variant clone (ShineFix has since given the renderer its own copy of it).
            Material clone = UnityEngine.Object.FindObjectsOfType<Material>().Single(m => m.name == variant.name + " (" + vessel.rootPart.partName + ")");
            Camera overlay = UnityEngine.Object.FindObjectOfType<FlightVesselOverlays>().overlayCamera;
            // Both objects have to be alive before leaving, or the later null checks would prove
            // nothing.
            Assert.True(clone != null && overlay != null);
            Leave();
            // Unity's == reports these destroyed objects as null even though the test still holds
            // the references.
            Assert.True(clone == null && variant == null && overlay == null);
            Assert.True(Count("StockOverEngineering.FlightResourceLifetime", "materialsReleased") >= materials + 4);
            Assert.Equal(colliders + 1, Count("StockOverEngineering.FlightResourceLifetime", "collidersReleased"));
            // A target another owner already patches is left to that owner.
            ForeignPatch(target => Assert.False((bool)Call("StockOverEngineering.FlightPatchOwnership", "Available", target, "test target")));
            Assert.True(Session.Logged("[QUAMEVIK Ownership] test target kept with tests.foreign-owner"));
        }

        [Fact]
        public void AuxiliaryLifetimeReleasesOrbitMaterialHatchTooltipAndAlarmAudio()
        {
            Fly();
            Material orbit = MapView.fetch.orbitLinesMaterial;
            var hatch = UnityEngine.Object.FindObjectOfType<CrewHatchController>();
            Component tooltip = hatch.CrewHatchTooltip;
            AlarmClockScenarioAudio audio = AlarmClockScenario.AudioController;
            Leave();
            Assert.True(orbit == null && tooltip == null && audio == null);
            Assert.Contains(Session.Lines("flight-auxiliary-lifetime"), line => line.EndsWith("Installed"));
            // A target patched by a foreign owner makes the install refuse.
            ForeignPatch(target => Assert.Contains("already patched", Assert.Throws<NotSupportedException>(() =>
                Call("StockOverEngineering.FlightAuxiliaryLifetime", "Target", typeof(ModuleCargoPart), "OnStart", null)).Message));
        }

        [Fact]
        public void ManagedLifetimeRunsOnDestroyOfKerbalInventoriesOnly()
        {
            // The baseline is taken before Fly, so inventories released during the scene change
            // are counted too.
            int before = Count("StockOverEngineering.FlightManagedLifetime", "inventoriesReleased");
            Fly();
            var inventories = UnityEngine.Object.FindObjectsOfType<ModuleInventoryPart>();
            int kerbals = inventories.Count(inventory => inventory.kerbalReference != null);
            Leave();
            Assert.All(inventories, inventory => Assert.True(inventory == null));
            // The pod's inventory has no kerbal: it is not tracked, only the EVA kerbal's is run.
            Assert.InRange(kerbals, 1, inventories.Length - 1);
            // Only inventories with a kerbalReference raise the counter, one release each.
            Assert.Equal(before + kerbals, Count("StockOverEngineering.FlightManagedLifetime", "inventoriesReleased"));
        }

        [Fact]
        public void RetiredFlightMemoryClearsDestroyedVesselReferences()
        {
            Vessel vessel = Fly();
            Part pod = vessel.rootPart;
            PartModule command = pod.Modules.OfType<ModuleCommand>().Single();
            ProtoVessel proto = vessel.protoVessel;
            PartVariant variant = pod.baseVariant;
            // Parts of every loaded vessel, not only the active one, make up the retirement counts
            // checked at the end.
            Part[] parts = FlightGlobals.Vessels.SelectMany(v => v.parts).ToArray();
            int variants = parts.Count(p => p.baseVariant != null);
            // Both have to exist in flight, or the asserts after leaving would be trivially true.
            Assert.True(FlightGUI.vesselFlightGUI.ContainsKey(vessel) && Waterfall.UI.WaterfallUI.Instance != null);
            Leave();
            // FAR's flight GUIs of the destroyed vessels and Waterfall's destroyed editor are let go.
            Assert.DoesNotContain(FlightGUI.vesselFlightGUI.Keys, v => v == null);
            // ReferenceEquals checks for a real C# null, so the instance has to be cleared and not
            // just destroyed.
            Assert.True(ReferenceEquals(Waterfall.UI.WaterfallUI.Instance, null));
            // The vessel is destroyed but its managed object is still reachable, so the field
            // checks below read what retirement cleared.
            Assert.True(vessel == null && !ReferenceEquals(vessel, null));
            Assert.Null(vessel.parts);
            Assert.Null(vessel.protoVessel);
            Assert.Null(proto.vesselRef);
            Assert.Null(pod.protoPartSnapshot);
            Assert.Null(pod.baseVariant);
            Assert.Null(variant.AttachNodes);
            Assert.Null(command.part);
            Assert.Null(pod.stackIcon.StageIcon);
            // Parts with no variant of their own (cargo container, EVA kerbal) are refused a variant release.
            Assert.InRange(variants, 1, parts.Length - 1);
            // The spaces around each number stop a partial match: with 5 parts and 3 variants, "
            // parts=5 " cannot match parts=50, and the second line must hold "partGraphs=5
            // variantGraphs=3 ".
            Assert.Contains(" parts=" + parts.Length + " ", Session.Lines("[QUAMEVIK Flight Retirement] stock").Last());
            Assert.Contains("partGraphs=" + parts.Length + " variantGraphs=" + variants + " ", Session.Lines("[QUAMEVIK Flight Retirement] stock").Last());
        }

        [Fact]
        public void KopernicusScanSkipsPrivateFiles()
        {
            string gameData = Path.Combine(Session.GameRoot, "GameData");
            string mesh = Path.Combine(gameData, "Kopernicus", "Cache", "TestBody.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(mesh));
            // A cache file under GameData gives the scan a public file to find.
            File.WriteAllBytes(mesh, new byte[16]);
            try {
                var preloader = new GameObject("preloader").AddComponent<Kopernicus.RuntimeUtility.MeshPreloader>();
                IEnumerator run = preloader.Run();
                // Drains the coroutine by hand until it ends, ignoring what it yields, so the scan
                // finishes without running frames.
                while (run.MoveNext()) { }
                UnityEngine.Object.Destroy(preloader.gameObject);
                Assert.Contains(mesh, Kopernicus.RuntimeUtility.MeshPreloader.Loaded);
                Assert.DoesNotContain(Kopernicus.RuntimeUtility.MeshPreloader.Loaded, f => f.Contains("KerbalOverEngineering"));
                // The expected count is taken from the *.bin files actually present in the mod's
                // folder and all its subfolders.
                int privateFiles = Directory.GetFiles(Path.Combine(gameData, "KerbalOverEngineering"), "*.bin", SearchOption.AllDirectories).Length;
                Assert.True(Session.Logged("[QUAMEVIK Kopernicus] excluded private files=" + privateFiles));
            } finally { File.Delete(mesh); }
            // A scan with two GetFiles calls is left as it is.
            MethodInfo getFiles = typeof(Directory).GetMethod("GetFiles", new[] { typeof(string), typeof(string), typeof(SearchOption) });
            // Two GetFiles calls in one body must not be rerouted.
            var code = new[] { new CodeInstruction(OpCodes.Call, getFiles), new CodeInstruction(OpCodes.Call, getFiles) };
            var routed = ((System.Collections.Generic.IEnumerable<CodeInstruction>)Call("StockOverEngineering.KopernicusPrivateFiles", "RouteFiles", code.ToList())).ToList();
            // Assert.Same shows that every call still targets the original Directory.GetFiles.
            Assert.All(routed, instruction => Assert.Same(getFiles, instruction.operand));
        }

        [Fact]
        public void UiLifecycleDestroysTooltipAndCanvasAtOnce()
        {
            Fly();
            int before = Count("StockOverEngineering.FlightUiLifecycle", "destroyed");
            UIMasterController ui = UIMasterController.Instance;
            Component tooltip = ui.currentTooltip, canvas = ui.dialogCanvas;
            // The private OnSceneChange is called directly, with no frame run in between.
            typeof(UIMasterController).GetMethod("OnSceneChange", Any).Invoke(ui, new object[] { GameScenes.MAINMENU });
            // Gone at once, not at the end of the frame.
            Assert.True(tooltip == null && canvas == null);
            // The tooltip and the dialog canvas add one each.
            Assert.Equal(before + 2, Count("StockOverEngineering.FlightUiLifecycle", "destroyed"));
            Leave();
            // The callback already carries its patch: a second install refuses.
            Assert.Contains("already patched", Assert.Throws<NotSupportedException>(() => Call("StockOverEngineering.FlightUiLifecycle", "Install")).Message);
        }

        /// <summary>
        /// A subclass, so its subscription is not one of the plain ModuleCargoPart entries the job
        /// removes.
        /// </summary>
        private sealed class HeldCargo : ModuleCargoPart { }

        [Fact]
        public void CargoSubscriptionsOfDestroyedPartsAreRemoved()
        {
            Vessel vessel = Fly();
            GameObject node = vessel.parts[2].transform.Find("velocity camera").gameObject;
            var held = new GameObject("held").AddComponent<HeldCargo>();
            // One frame lets the new component start before the scene is left.
            Runner.Frames(1);
            Leave();
            Assert.True(node == null);
            // Only the destroyed subclass' entry is left: the job removes plain ModuleCargoPart ones.
            Assert.Equal(1, DeadSubscribers(GameEvents.OnEVAConstructionMode));
            Assert.True(Session.Logged("[QUAMEVIK Cargo Lifecycle] Removed 1 callbacks belonging to destroyed cargo parts."));
            // Rebuilds the delegate held subscribed with, from held and ModuleCargoPart's private
            // OnEVAConstructionMode, so Remove can drop it and later tests start without the dead
            // entry.
            GameEvents.OnEVAConstructionMode.Remove((EventData<bool>.OnEvent)Delegate.CreateDelegate(typeof(EventData<bool>.OnEvent), held,
                typeof(ModuleCargoPart).GetMethod("OnEVAConstructionMode", Any)));
        }

        [Fact]
        public void CallbackLifetimeUnsubscribesDestroyedHandlersAndFreesAlarmSprites()
        {
            int alarms = Count("StockOverEngineering.FlightCallbackLifetime", "alarmsReleased");
            Fly();
            // The sprite table is a private instance field of the scenario, read by reflection.
            object sprites = typeof(AlarmClockScenario).GetField("alarmSprites", Any).GetValue(AlarmClockScenario.Instance);
            Sprite maneuver = ((AlarmClockSprites)sprites).Get("maneuver");
            Leave();
            Assert.True(maneuver == null);
            Assert.Equal(0, DeadSubscribers(GameEvents.OnGameSettingsApplied));
            Assert.Equal(0, DeadSubscribers(GameEvents.OnMapExited));
            Assert.Equal(0, DeadSubscribers(DestructibleBuilding.OnLoaded));
            // Two maneuver alarms (the registered type and the active alarm) are released; the raw
            // alarm type is not the job's.
            Assert.Equal(alarms + 2, Count("StockOverEngineering.FlightCallbackLifetime", "alarmsReleased"));
        }

        [Fact]
        public void SaveLoadStreamsSavesToTheStockTree()
        {
            string save = Path.Combine(Session.GameRoot, "saves", "test-flight");
            Directory.CreateDirectory(save);
            string sfs = Path.Combine(save, "persistent.sfs"), cfg = Path.Combine(save, "persistent.cfg");
            Fly();
            Leave();
            // The same saved game is copied under both extensions, so both loads read identical
            // text.
            File.Copy(Flight.SavePath, sfs, true);
            File.Copy(Flight.SavePath, cfg, true);
            int streamed = Count("StockOverEngineering.SaveLoad", "streamed");
            // Both loads must give the same tree text, while exactly one of them is counted as
            // streamed.
            Assert.Equal(ConfigNode.Load(cfg).ToString(), ConfigNode.Load(sfs).ToString());
            Assert.Equal(streamed + 1, Count("StockOverEngineering.SaveLoad", "streamed"));
            // An unclosed node is refused by the streaming reader and left to the stock one.
            int fallback = Count("StockOverEngineering.SaveLoad", "delegated");
            // A GAME node with no closing brace.
            File.WriteAllText(sfs, "GAME\n{\n\tname = x\n");
            Assert.Null(ConfigNode.Load(sfs));
            // The unclosed node is counted once as handed to the stock reader, which returns null
            // for it.
            Assert.Equal(fallback + 1, Count("StockOverEngineering.SaveLoad", "delegated"));
            Directory.Delete(save, true);
        }

        [Fact]
        public void FireflyPartialUnloadRefusesAtTheFingerprint()
        {
            MethodInfo removal = typeof(Firefly.AtmoFxModule).GetMethod("RemoveVesselFx");
            Call("KerbalOverEngineering.FireflyPartialUnloadLifetime", "Install", typeof(Firefly.AtmoFxModule));
            Assert.Null(Harmony.GetPatchInfo(removal));
        }

        [Fact]
        public void FireflyWindowsRefuseAtTheFingerprintsWithFireflyEffectsOn()
        {
            string root = Path.Combine(Path.GetTempPath(), "ksp-firefly-" + Guid.NewGuid().ToString("N"));
            // Copies every file by its path relative to the game root, creating each folder first,
            // so the host runs on a full copy of the game.
            foreach (string file in Directory.GetFiles(Session.GameRoot, "*", SearchOption.AllDirectories)) {
                string copy = Path.Combine(root, Path.GetRelativePath(Session.GameRoot, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            File.WriteAllText(Path.Combine(root, "GameData", "KerbalOverEngineering", "PluginData", "options.cfg"), "firefly-effects = true\n");
            try {
                string log = Session.RunHost(root);
                Assert.Contains("[QUAMEVIK Firefly Windows] Firefly GUI window ownership callbacks changed.", log);
                // The changed callbacks are logged and the window hooks are never installed.
                Assert.DoesNotContain("[QUAMEVIK Firefly Windows] Installed.", log);
            } finally { Directory.Delete(root, true); }
        }
    }
}
