// Stand-in for Kopernicus's MeshPreloader: started at loading, its Run iterator lists every .bin
// file under GameData with one Directory.GetFiles call and reads each as a cached mesh.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Kopernicus.RuntimeUtility
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public partial class MeshPreloader : MonoBehaviour
    {
        public static readonly List<string> Loaded = new List<string>();
        public static long Bytes;

        private void Start() => StartCoroutine(Run());

        public IEnumerator Run()
        {
            string[] files = Directory.GetFiles(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "*.bin", SearchOption.AllDirectories);
            foreach (string file in files) {
                Bytes += File.ReadAllBytes(file).Length;
                Loaded.Add(file);
                yield return null;
            }
            Debug.Log("[Kopernicus] MeshPreloader: " + Loaded.Count + " meshes, " + Bytes + " bytes");
        }
    }
}
