// The flight scene of the host stand-in. When FLIGHT is ready it loads the save
// saves/default/persistent.sfs through ConfigNode.Load (a small default game is written the first
// time) and builds FlightGlobals with the bodies and each saved vessel: parts with rigidbodies,
// renderers with their own materials, a base variant, attach nodes, the modules the save names
// (loaded from their MODULE nodes), proto snapshots, stage icons, the vessel modules and what
// FlightSystems.cs adds to parts and vessels, then starts FlightSystems. It adds the flight UI (map
// view, hatch tooltip, vessel overlays, autopilot, navball, runway, alarm clock with a maneuver
// alarm, a tooltip and dialog canvas on the UI master), mounts the persistent velocity camera on
// the active vessel's cargo part, retires one terrain quad and shifts the floating origin once, with
// a world-space particle system registered to move with it. Leaving flight destroys the scene's
// objects; the game's flight state (FlightState) keeps the proto snapshots, whose back-references
// still reach the destroyed vessels, as the game's do.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using KSP.UI;
using KSP.UI.Screens.Flight;
using KSP.UI.TooltipTypes;
using UnityEngine;

namespace Host
{
    public static class Flight
    {
        public static readonly List<ProtoVessel> FlightState = new List<ProtoVessel>();
        private static readonly List<CelestialBody> bodies = new List<CelestialBody>();
        private static PQSMod_QuadMeshColliders quadColliders;
        private static VelocityCameraRig cameraRig;

        private const string NewGame =
            "GAME\n{\n\tFLIGHTSTATE\n\t{\n" +
            "\t\tVESSEL\n\t\t{\n\t\t\tname = Kerbal X\n" +
            "\t\t\tPART\n\t\t\t{\n\t\t\t\tname = mk1pod\n\t\t\t\tmass = 0.8\n\t\t\t\tvariant = true\n\t\t\t\tCrewCapacity = 1\n\t\t\t\tcrew = Valentina Kerman\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleCommand\n\t\t\t\t}\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleInventoryPart\n\t\t\t\t}\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModulePartVariants\n\t\t\t\t}\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleDeployableSolarPanel\n\t\t\t\t}\n\t\t\t}\n" +
            Tank +
            "\t\t\tPART\n\t\t\t{\n\t\t\t\tname = smallCargoContainer\n\t\t\t\tmass = 0.05\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleCargoPart\n\t\t\t\t}\n\t\t\t}\n" +
            "\t\t\tPART\n\t\t\t{\n\t\t\t\tname = crewCabin\n\t\t\t\tmass = 2.5\n\t\t\t\tCrewCapacity = 4\n\t\t\t}\n" +
            Tank + Tank + Tank + Tank + Tank + Tank + Tank +
            Engine + Engine + "\t\t}\n" +
            "\t\tVESSEL\n\t\t{\n\t\t\tname = Jebediah Kerman\n" +
            "\t\t\tPART\n\t\t\t{\n\t\t\t\tname = kerbalEVA\n\t\t\t\tmass = 0.094\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = KerbalEVA\n\t\t\t\t}\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleInventoryPart\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n";

        /// <summary>An LV-T30 engine, burning at full throttle.</summary>
        private const string Engine =
            "\t\t\tPART\n\t\t\t{\n\t\t\t\tname = liquidEngine\n\t\t\t\tmass = 1.25\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleEngines\n\t\t\t\t\tEngineIgnited = True\n\t\t\t\t\tcurrentThrottle = 1\n\t\t\t\t\tmaxThrust = 215\n" +
            "\t\t\t\t\tatmosphereCurve\n\t\t\t\t\t{\n\t\t\t\t\t\tkey = 0 310\n\t\t\t\t\t\tkey = 1 265\n\t\t\t\t\t}\n" +
            "\t\t\t\t\tPROPELLANT\n\t\t\t\t\t{\n\t\t\t\t\t\tname = LiquidFuel\n\t\t\t\t\t\tratio = 0.9\n\t\t\t\t\t}\n" +
            "\t\t\t\t\tPROPELLANT\n\t\t\t\t\t{\n\t\t\t\t\t\tname = Oxidizer\n\t\t\t\t\t\tratio = 1.1\n\t\t\t\t\t}\n\t\t\t\t}\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleSurfaceFX\n\t\t\t\t}\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModuleWaterfallFX\n\t\t\t\t}\n\t\t\t}\n";

        /// <summary>An FL-T400 tank with its liquid fuel and oxidizer.</summary>
        private const string Tank =
            "\t\t\tPART\n\t\t\t{\n\t\t\t\tname = fuelTank\n\t\t\t\tmass = 0.25\n\t\t\t\tvariant = true\n" +
            "\t\t\t\tMODULE\n\t\t\t\t{\n\t\t\t\t\tname = ModulePartVariants\n\t\t\t\t}\n" +
            "\t\t\t\tRESOURCE\n\t\t\t\t{\n\t\t\t\t\tname = LiquidFuel\n\t\t\t\t\tamount = 180\n\t\t\t\t\tmaxAmount = 180\n\t\t\t\t}\n" +
            "\t\t\t\tRESOURCE\n\t\t\t\t{\n\t\t\t\t\tname = Oxidizer\n\t\t\t\t\tamount = 220\n\t\t\t\t\tmaxAmount = 220\n\t\t\t\t}\n\t\t\t}\n";

        [ModuleInitializer]
        internal static void Attach() => Runner.SceneReady += scene => { if (scene == GameScenes.FLIGHT) Build(); };

        public static string SavePath => Path.Combine(KSPUtil.ApplicationRootPath, "saves", "default", "persistent.sfs");

        public static void Build()
        {
            if (!File.Exists(SavePath)) {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                File.WriteAllText(SavePath, NewGame);
            }
            ConfigNode state = ConfigNode.Load(SavePath)?.GetNode("GAME")?.GetNode("FLIGHTSTATE");
            if (state == null) {
                Debug.LogError("[Host Flight] Cannot read " + SavePath);
                return;
            }
            // The bodies of the host's stock world (StockWorld), else two of its own.
            if (bodies.Count == 0) bodies.AddRange(FlightGlobals.Bodies);
            var globals = new GameObject("FlightGlobals").AddComponent<FlightGlobals>();
            if (bodies.Count == 0) {
                bodies.Add(Body("Kerbin", 600000, 3.5316e12));
                bodies.Add(Body("Mun", 200000, 6.5138e10));
            }
            globals.bodies.AddRange(bodies);
            FlightState.Clear();
            var staging = new GameObject("StageManager");
            foreach (ConfigNode node in state.GetNodes("VESSEL")) globals.vessels.Add(BuildVessel(node, staging.transform));
            globals.activeVessel = globals.vessels.FirstOrDefault();
            BuildUi(globals.activeVessel);
            FlightSystems.Start(globals, FlightGlobals.GetHomeBody() ?? bodies[0]);
            RetireQuad();
            ShiftOrigin();
            Debug.Log("[Host Flight] vessels=" + globals.vessels.Count + " parts=" + globals.vessels.Sum(v => v.parts.Count) +
                " active=" + globals.activeVessel?.vesselName);
        }

        private static CelestialBody Body(string name, double radius, double mu)
        {
            var body = new GameObject(name).AddComponent<CelestialBody>();
            body.bodyName = name;
            body.Radius = radius;
            body.gravParameter = mu;
            Object.DontDestroyOnLoad(body.gameObject);
            return body;
        }

        private static Vessel BuildVessel(ConfigNode node, Transform staging)
        {
            string name = node.GetValue("name");
            var vessel = new GameObject(name).AddComponent<Vessel>();
            vessel.vesselName = name;
            vessel.protoVessel = new ProtoVessel { vesselRef = vessel, vesselName = name };
            FlightState.Add(vessel.protoVessel);
            Part previous = null;
            foreach (ConfigNode partNode in node.GetNodes("PART")) {
                Part part = BuildPart(vessel, partNode, previous);
                part.stackIcon = new KSP.UI.Screens.ProtoStageIcon(part);
                part.stackIcon.CreateView(staging);
                vessel.parts.Add(part);
                previous = part;
            }
            vessel.rootPart = vessel.parts.FirstOrDefault();
            FlightSystems.Equip(vessel, FlightGlobals.GetHomeBody() ?? bodies[0]);
            AddVesselModules(vessel);
            return vessel;
        }

        /// <summary>As the game's vessel module manager: every VesselModule type of the loaded assemblies.</summary>
        internal static void AddVesselModules(Vessel vessel)
        {
            foreach (System.Type type in LoadedTypes().Where(t => t.IsSubclassOf(typeof(VesselModule)) && !t.IsAbstract)) {
                var module = (VesselModule)vessel.gameObject.AddComponent(type);
                module.vessel = vessel;
                vessel.vesselModules.Add(module);
            }
        }

        private static Part BuildPart(Vessel vessel, ConfigNode node, Part parent)
        {
            var go = new GameObject(node.GetValue("name"));
            go.transform.SetParent(parent != null ? parent.transform : vessel.transform);
            Part part = go.AddComponent<Part>();
            part.partName = go.name;
            part.vessel = vessel;
            part.parent = parent;
            parent?.children.Add(part);
            part.mass = float.Parse(node.GetValue("mass"), CultureInfo.InvariantCulture);
            part.rb = go.AddComponent<Rigidbody>();
            part.rb.mass = part.mass;
            var model = new GameObject("model");
            model.transform.SetParent(go.transform);
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse")) { name = part.partName };
            var top = new AttachNode("top", part);
            var bottom = new AttachNode("bottom", part);
            part.attachNodes.Add(top);
            part.attachNodes.Add(bottom);
            if (parent != null) {
                top.attachedPart = parent;
                parent.attachNodes[1].attachedPart = part;
            }
            if (node.GetValue("variant") == "true") {
                part.baseVariant = new PartVariant(part.partName);
                part.baseVariant.Materials.Add(new Material(Shader.Find("KSP/Diffuse")) { name = part.partName + " variant" });
                part.baseVariant.AttachNodes.AddRange(part.attachNodes);
            }
            part.protoPartSnapshot = new ProtoPartSnapshot { partRef = part, partName = part.partName };
            vessel.protoVessel.protoPartSnapshots.Add(part.protoPartSnapshot);
            foreach (ConfigNode moduleNode in node.GetNodes("MODULE")) {
                // The part loader resolves a module by its class name across the loaded assemblies.
                string moduleName = moduleNode.GetValue("name");
                System.Type type = LoadedTypes().FirstOrDefault(t => t.Name == moduleName && t.IsSubclassOf(typeof(PartModule)));
                if (type == null) {
                    Debug.LogWarning("[Host Flight] Cannot find a PartModule of type '" + moduleName + "' for " + part.partName);
                    continue;
                }
                var module = (PartModule)go.AddComponent(type);
                part.Modules.Add(module);
                part.modules.Add(module);
                module.snapshot = new ProtoPartModuleSnapshot { moduleRef = module, moduleName = module.moduleName };
                part.protoPartSnapshot.modules.Add(module.snapshot);
                module.Load(moduleNode);
            }
            FlightSystems.Equip(part, node);
            return part;
        }

        /// <summary>The types of the game's assembly and of every loaded plug-in.</summary>
        private static IEnumerable<System.Type> LoadedTypes() =>
            new[] { typeof(Part).Assembly }.Concat(Runner.Plugins).Distinct().SelectMany(assembly => {
                try { return assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException error) { return error.Types.Where(t => t != null).ToArray(); }
            });

        private static void BuildUi(Vessel active)
        {
            UIMasterController ui = UIMasterController.Instance ?? new GameObject("UIMaster").AddComponent<UIMasterController>();
            ui.ShowTooltip(new GameObject("Tooltip").AddComponent<Tooltip_Text>());
            ui.dialogCanvas = new GameObject("DialogCanvas").AddComponent<Canvas>();
            new GameObject("MapView").AddComponent<MapView>();
            _ = new GameObject("CrewHatchController").AddComponent<CrewHatchController>().CrewHatchTooltip;
            new GameObject("VesselOverlays").AddComponent<FlightVesselOverlays>();
            var flightUi = new GameObject("FlightUI");
            flightUi.AddComponent<VesselAutopilotUI>();
            flightUi.AddComponent<NavBallToggle>();
            new GameObject("KSC").AddComponent<RunwayCollisionHandler>();
            new GameObject("Runway_Section_1").AddComponent<DestructibleBuilding>();
            new GameObject("Runway_Section_2").AddComponent<DestructibleBuilding>();
            var alarms = new GameObject("AlarmClockScenario").AddComponent<AlarmClockScenario>();
            alarms.AddAlarm(new AlarmTypeManeuver { vessel = active, title = "Maneuver" });
            if (cameraRig == null) {
                cameraRig = new GameObject("VelocityCameraRig").AddComponent<VelocityCameraRig>();
                Object.DontDestroyOnLoad(cameraRig.gameObject);
            }
            Part cargo = active?.parts.FirstOrDefault(p => p.FindModuleImplementing<ModuleCargoPart>() != null);
            if (cargo != null) cameraRig.Mount(cargo);
        }

        /// <summary>The persistent rig of the "velocity camera": in flight its node is mounted on a
        /// part; leaving flight the rig takes the node back and drops the camera.</summary>
        private sealed class VelocityCameraRig : MonoBehaviour
        {
            private GameObject node;

            internal void Mount(Part part)
            {
                node = new GameObject("velocity camera");
                node.AddComponent<Camera>();
                node.transform.SetParent(part.transform);
                GameEvents.onGameSceneLoadRequested.Add(Dismount);
            }

            private void Dismount(GameScenes scene)
            {
                GameEvents.onGameSceneLoadRequested.Remove(Dismount);
                if (node == null) return;
                node.transform.SetParent(transform);
                Destroy(node.GetComponent<Camera>());
                node = null;
            }
        }

        /// <summary>The floating origin moves the world back by 6 km, all of it outside Krakensbane's
        /// frame; a registered world-space particle system of 64 particles moves with it.</summary>
        private static void ShiftOrigin()
        {
            var origin = new GameObject("FloatingOrigin").AddComponent<FloatingOrigin>();
            var trail = origin.gameObject.AddComponent<ParticleSystem>();
            trail.SetParticles(new ParticleSystem.Particle[64], 64);
            origin.particleSystems.Add(trail);
            origin.setOffset(new Vector3d(0, 0, 6000), new Vector3d(0, 0, 6000));
        }

        /// <summary>A terrain quad of the persistent PQS under the launch site is destroyed as the
        /// flight's terrain settles; its collider stays behind, dormant.</summary>
        private static void RetireQuad()
        {
            if (quadColliders == null) quadColliders = bodies[0].gameObject.AddComponent<PQSMod_QuadMeshColliders>();
            var quad = new GameObject("Kerbin quad").AddComponent<PQ>();
            quad.transform.SetParent(bodies[0].transform);
            quad.meshCollider = quad.gameObject.AddComponent<MeshCollider>();
            quad.meshCollider.sharedMesh = new Mesh();
            quadColliders.OnQuadDestroy(quad);
        }
    }
}
