// The flight host's share of what the game sets up on its loaded vessels (Flight.cs calls it while
// it builds the flight): each part's info, transform, unique persistent id, drag cube, buoyancy,
// resources and IVA crew (a Kerbal with its avatar and seat cameras and portrait); each vessel's
// crossfeed sets, precalculation and main body. At flight start the flight UI gets a staging group
// and the crew portrait gallery, Kerbin gets its atmosphere, a vessel is launched from the craft
// file saves/default/Ships/VAB/Kerbal Y.craft (written the first time) through
// ShipConstruct.LoadShip, climbing through Kerbin's atmosphere, and after some frames a crew member
// of the active vessel moves to another crewed part (onCrewTransferred).
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using KSP.UI.Screens.Flight;
using UnityEngine;

namespace Host
{
    public static class FlightSystems
    {
        private static uint lastPersistentId = 1000;

        private const string Craft =
            "ship = Kerbal Y\nversion = 1.12.5\n" +
            "PART\n{\n\tpart = mk1pod_4001\n\tparent = 0\n}\n" +
            "PART\n{\n\tpart = fuelTank_4002\n\tparent = 4001\n\tattach = top,4001\n}\n" +
            "PART\n{\n\tpart = engineA_4003\n\tparent = 4002\n\tattach = top,4002\n}\n";

        public static string CraftPath => Path.Combine(KSPUtil.ApplicationRootPath, "saves", "default", "Ships", "VAB", "Kerbal Y.craft");

        /// <summary>A saved or launched part in flight. The game renders each part's drag cube at loading;
        /// the host's parts are all size-1 stack parts (1.25 m across, 1.1 m tall, ends on ±y).</summary>
        internal static void Equip(Part part, ConfigNode node)
        {
            part.partInfo ??= PartLoader.getPartInfoByName(part.partName) ?? new AvailablePart { name = part.partName, partPrefab = part };
            part.partTransform = part.transform;
            part.persistentId = ++lastPersistentId;
            part.isAttached = true;
            for (int face = 0; face < 6; face++) part.DragCubes.SetFace(face, face / 2 == 1 ? 1.227f : 1.375f, 1f, face / 2 == 1 ? 1.1f : 1.25f);
            part.gameObject.AddComponent<PartBuoyancy>().part = part;
            if (node == null) return;
            foreach (ConfigNode resource in node.GetNodes("RESOURCE")) {
                PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(resource.GetValue("name"));
                if (definition != null) part.Resources.Add(new PartResource(part, definition,
                    double.Parse(resource.GetValue("amount"), CultureInfo.InvariantCulture), double.Parse(resource.GetValue("maxAmount"), CultureInfo.InvariantCulture)));
            }
            int.TryParse(node.GetValue("CrewCapacity"), out part.CrewCapacity);
            foreach (ConfigNode.Value crew in node.values.Where(v => v.name == "crew")) Board(part, new ProtoCrewMember(crew.value));
        }

        /// <summary>The crew member's IVA kerbal in the part, with its avatar and seat cameras.</summary>
        private static void Board(Part part, ProtoCrewMember crew)
        {
            var kerbal = new GameObject(crew.name).AddComponent<Kerbal>();
            kerbal.transform.SetParent(part.transform, false);
            kerbal.protoCrewMember = crew;
            kerbal.avatarCamera = new GameObject("avatar camera").AddComponent<Camera>();
            kerbal.avatarCamera.transform.SetParent(kerbal.transform, false);
            kerbal.seatCamera = new GameObject("seat camera").AddComponent<Camera>();
            kerbal.seatCamera.transform.SetParent(kerbal.transform, false);
            part.protoModuleCrew.Add(crew);
        }

        internal static void Equip(Vessel vessel, CelestialBody body)
        {
            vessel.mainBody ??= body;
            vessel.UpdateResourceSets();
            vessel.precalc = vessel.gameObject.AddComponent<VesselPrecalculate>();
            vessel.precalc.vessel = vessel;
        }

        internal static void Start(FlightGlobals globals, CelestialBody home)
        {
            if (!home.atmosphere) {
                home.atmosphere = true;
                home.atmosphereDepth = 70000d;
                home.atmDensityASL = 1.225d;
            }
            new GameObject("StageGroup").AddComponent<StageGroup>();
            var gallery = new GameObject("KerbalPortraitGallery").AddComponent<KerbalPortraitGallery>();
            foreach (Kerbal kerbal in globals.activeVessel != null ? globals.activeVessel.GetComponentsInChildren<Kerbal>() : new Kerbal[0]) {
                kerbal.portrait = new GameObject("portrait " + kerbal.protoCrewMember.name).AddComponent<KerbalPortrait>();
                kerbal.portrait.transform.SetParent(gallery.transform, false);
            }
            Vessel launched = Launch(home);
            if (launched != null) globals.vessels.Add(launched);
            if (globals.activeVessel != null) gallery.StartCoroutine(TransferCrew(globals.activeVessel));
        }

        /// <summary>Loads the craft and puts it 2 km above the launch site, climbing at 120 m/s.</summary>
        private static Vessel Launch(CelestialBody home)
        {
            if (!File.Exists(CraftPath)) {
                Directory.CreateDirectory(Path.GetDirectoryName(CraftPath));
                File.WriteAllText(CraftPath, Craft);
            }
            var ship = new ShipConstruct();
            ConfigNode craft = ConfigNode.Load(CraftPath);
            string error = "unreadable";
            if (craft == null || !ship.LoadShip(craft, 1, true, out error) || ship.parts.Count == 0) {
                Debug.LogError("[Host Flight] Cannot load " + CraftPath + ": " + error);
                return null;
            }
            var vessel = new GameObject(ship.shipName).AddComponent<Vessel>();
            vessel.vesselName = ship.shipName;
            vessel.transform.position = (Vector3)(home.position + new Vector3d(0d, home.Radius + 2000d, 0d));
            foreach (Part part in ship.parts) {
                part.gameObject.SetActive(true);
                if (part.parent == null) part.transform.SetParent(vessel.transform, false);
                part.vessel = vessel;
                if (part.rb == null) part.rb = part.gameObject.AddComponent<Rigidbody>();
                part.rb.velocity = new Vector3(8f, 120f, 0f);
                Equip(part, null);
                vessel.parts.Add(part);
            }
            vessel.rootPart = ship.parts[0];
            Equip(vessel, home);
            Flight.AddVesselModules(vessel);
            Debug.Log("[Host Flight] Launched " + ship.shipName + " from " + Path.GetFileName(CraftPath) + ": parts=" + ship.parts.Count);
            return vessel;
        }

        /// <summary>After ten frames the first crew member of the active vessel moves to its next crewed part.</summary>
        private static IEnumerator TransferCrew(Vessel vessel)
        {
            for (int i = 0; i < 10; i++) yield return null;
            Part from = vessel.parts.FirstOrDefault(p => p != null && p.protoModuleCrew.Count > 0);
            Part to = vessel.parts.FirstOrDefault(p => p != null && p != from && p.CrewCapacity > p.protoModuleCrew.Count);
            if (from == null || to == null) yield break;
            ProtoCrewMember crew = from.protoModuleCrew[0];
            from.protoModuleCrew.Remove(crew);
            to.protoModuleCrew.Add(crew);
            foreach (Kerbal kerbal in from.GetComponentsInChildren<Kerbal>().Where(k => k.protoCrewMember == crew)) kerbal.transform.SetParent(to.transform, false);
            GameEvents.onCrewTransferred.Fire(new GameEvents.HostedFromToAction<ProtoCrewMember, Part>(crew, from, to));
        }
    }
}
