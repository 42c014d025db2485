// Stand-in for KSPCommunityFixes' DLC bundle preload: at startup each DLC bundle is read, hashed
// (MD5) and loaded by LoadExpansionBundleAsyncV2, and registered with the game's BundleLoader so
// the stock loader skips it.
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace KSPCommunityFixes.Performance
{
    public partial class ExpansionBundlePreload
    {
        private class AssetBundlePreloadInfo
        {
            public string path;
            public byte[] hash;
            public AssetBundle bundle;
        }

        private static IEnumerator LoadExpansionBundleAsyncV2(AssetBundlePreloadInfo info, string path)
        {
            byte[] data = File.ReadAllBytes(path);
            using (MD5 md5 = MD5.Create()) info.hash = md5.ComputeHash(data);
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(path);
            yield return request;
            info.bundle = request.assetBundle;
        }

        [KSPAddon(KSPAddon.Startup.Instantly, true)]
        private sealed class Preloader : MonoBehaviour
        {
            private void Awake() { Expansions.ExpansionsLoader.PreloadsPending++; }

            private IEnumerator Start()
            {
                try {
                    IEnumerator work = Preload();
                    while (work.MoveNext()) yield return work.Current;
                } finally {
                    Expansions.ExpansionsLoader.PreloadsPending--;
                }
            }

            private IEnumerator Preload()
            {
                string root = KSPExpansionsUtils.ExpansionsGameDataPath;
                if (!Directory.Exists(root)) yield break;
                foreach (string expansion in Directory.GetDirectories(root)) {
                    string folder = Path.Combine(expansion, "AssetBundles");
                    if (!Directory.Exists(folder)) continue;
                    foreach (string file in Directory.GetFiles(folder)) {
                        var info = new AssetBundlePreloadInfo { path = file };
                        yield return StartCoroutine(LoadExpansionBundleAsyncV2(info, file));
                        if (info.bundle == null) continue;
                        foreach (string asset in info.bundle.GetAllAssetNames())
                            Expansions.BundleLoader.loadedAssets[asset] = new Expansions.BundleLoader.ABAssetInfo(asset, info.bundle.name, false);
                        foreach (string scene in info.bundle.GetAllScenePaths())
                            Expansions.BundleLoader.loadedAssets[scene] = new Expansions.BundleLoader.ABAssetInfo(scene, info.bundle.name, true);
                        Expansions.BundleLoader.loadedBundles[info.bundle.name] = new Expansions.BundleLoader.ABInfo(info.bundle, file, info.hash);
                        Debug.Log("[KSPCF] Preloaded DLC bundle " + info.bundle.name);
                    }
                }
            }
        }
    }
}
