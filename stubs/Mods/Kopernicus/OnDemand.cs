// Stand-in for Kopernicus's on-demand map loading (Kopernicus.OnDemand.PQSMod_OnDemandHandler): a
// sphere's map is read from its file in the background (PreloadMapSOs), kept for a while after its
// last use (UpdateUnloadTime, StartMapSOUnload) and bound to the map object when the sphere needs
// it (LoadMapSOs).
using System;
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
    }
}
