// Stand-in for Kopernicus's on-demand map loading (Kopernicus.OnDemand.PQSMod_OnDemandHandler): a
// sphere's map is read from its file in the background (PreloadMapSOs), kept for a while after its
// last use (UpdateUnloadTime, StartMapSOUnload) and bound to the map object when the sphere needs
// it (LoadMapSOs), at the latest when its sphere becomes active. Kopernicus's body loader reads each
// `Kopernicus { Body { name  PQS { Mods { VertexHeightMap { map width height deformity } } } } }`
// node of GameData's configs once the game database is loaded, and gives that body's terrain sphere
// a height map mod whose map the on-demand handler loads.
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Kopernicus.OnDemand
{
    public partial class PQSMod_OnDemandHandler : PQSMod
    {
        public string mapFile;
        public int width, height;
        public MapSO map;
        public double unloadTime;
        public bool unloadPending;
        private Task<byte[]> read;

        public void PreloadMapSOs()
        {
            if (read == null && mapFile != null) read = Task.Run(() => File.ReadAllBytes(mapFile));
        }

        public void UpdateUnloadTime() { unloadTime = Time.realtimeSinceStartup + 30d; }

        public void StartMapSOUnload() { unloadPending = true; }

        public void LoadMapSOs()
        {
            PreloadMapSOs();
            if (map == null) map = ScriptableObject.CreateInstance<MapSO>();
            if (!map.IsCompiled) map.CreateMap(MapSO.MapDepth.Greyscale, name, width, height, read.GetAwaiter().GetResult());
            unloadPending = false;
        }

        public override void OnSphereActive() { if (mapFile != null) LoadMapSOs(); }
    }
}

namespace Kopernicus.Configuration
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public partial class Loader : MonoBehaviour
    {
        private void Awake() => GameEvents.OnGameDatabaseLoaded.Add(LoadBodies);

        private static void LoadBodies()
        {
            GameEvents.OnGameDatabaseLoaded.Remove(LoadBodies);
            foreach (UrlDir.UrlConfig config in GameDatabase.Instance.root.AllConfigs) {
                if (config.config.name != "Kopernicus") continue;
                foreach (ConfigNode body in config.config.GetNodes("Body")) {
                    PQS sphere = FlightGlobals.GetBodyByName(body.GetValue("name"))?.pqsController;
                    ConfigNode height = body.GetNode("PQS")?.GetNode("Mods")?.GetNode("VertexHeightMap");
                    if (sphere == null || height == null) continue;
                    var map = ScriptableObject.CreateInstance<MapSO>();
                    var terrain = Mod<PQSMod_VertexHeightMap>(sphere, "VertexHeightMap");
                    terrain.heightMap = map;
                    terrain.heightMapDeformity = double.Parse(height.GetValue("deformity"), CultureInfo.InvariantCulture);
                    var handler = Mod<OnDemand.PQSMod_OnDemandHandler>(sphere, sphere.name + " height");
                    handler.map = map;
                    handler.mapFile = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", height.GetValue("map"));
                    handler.width = int.Parse(height.GetValue("width"), CultureInfo.InvariantCulture);
                    handler.height = int.Parse(height.GetValue("height"), CultureInfo.InvariantCulture);
                    Debug.Log("[Kopernicus] " + sphere.name + ": height map " + height.GetValue("map") + " loads on demand");
                }
            }
        }

        private static T Mod<T>(PQS sphere, string name) where T : PQSMod
        {
            var mod = new GameObject(name).AddComponent<T>();
            mod.transform.SetParent(sphere.transform, false);
            mod.sphere = sphere;
            return mod;
        }
    }
}
