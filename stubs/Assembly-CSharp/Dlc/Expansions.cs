// Stand-in for the game's expansion (DLC) loader: ExpansionsLoader loads each bundle under
// GameData/SquadExpansion/*/AssetBundles through BundleLoader.LoadAssetBundle, which reads the
// file, hashes it (MD5) and loads it from memory, then registers its assets and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

public static partial class KSPExpansionsUtils
{
    public static string ExpansionsGameDataPath => Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "SquadExpansion");
}

namespace Expansions
{
    public partial class ExpansionsLoader : MonoBehaviour
    {
        public static bool FinishedLoading { get; private set; }
        /// <summary>Bundle preloads that a mod has started; the stock loads wait for them.</summary>
        public static int PreloadsPending;

        private IEnumerator Start()
        {
            while (PreloadsPending > 0) yield return null;
            string root = KSPExpansionsUtils.ExpansionsGameDataPath;
            if (Directory.Exists(root))
                foreach (string expansion in Directory.GetDirectories(root)) {
                    string folder = Path.Combine(expansion, "AssetBundles");
                    if (!Directory.Exists(folder)) continue;
                    foreach (string file in Directory.GetFiles(folder))
                        yield return StartCoroutine(BundleLoader.LoadAssetBundle(Path.GetFileName(file), new Uri(folder + "/").AbsoluteUri));
                }
            FinishedLoading = true;
        }
    }

    public partial class BundleLoader
    {
        public partial class ABInfo
        {
            public AssetBundle bundle;
            public string url;
            public byte[] hash;
            public ABInfo(AssetBundle bundle, string url, byte[] hash) { this.bundle = bundle; this.url = url; this.hash = hash; }
        }

        public partial class ABAssetInfo
        {
            public string assetName, bundleName;
            public bool isScene;
            public ABAssetInfo(string assetName, string bundleName, bool isScene) { this.assetName = assetName; this.bundleName = bundleName; this.isScene = isScene; }
        }

        public static Dictionary<string, ABInfo> loadedBundles = new Dictionary<string, ABInfo>();
        public static Dictionary<string, ABAssetInfo> loadedAssets = new Dictionary<string, ABAssetInfo>();

        public static bool IsBundleLoaded(string bundleName) => loadedBundles.ContainsKey(bundleName);
        public static void UnloadAll()
        {
            foreach (ABInfo info in loadedBundles.Values) if (info.bundle != null) info.bundle.Unload(true);
            loadedBundles.Clear();
            loadedAssets.Clear();
        }
        public static ABAssetInfo FindAsset(string assetName) => loadedAssets.TryGetValue(assetName, out ABAssetInfo info) ? info : null;
        public static bool HasScene(string path) => loadedAssets.TryGetValue(path, out ABAssetInfo info) && info.isScene;
        public static string BundleOf(string assetName) => FindAsset(assetName)?.bundleName;
        public static AssetBundle Bundle(string bundleName) => loadedBundles.TryGetValue(bundleName, out ABInfo info) ? info.bundle : null;
        public static byte[] HashOf(string bundleName) => loadedBundles.TryGetValue(bundleName, out ABInfo info) ? info.hash : null;
        public static string UrlOf(string bundleName) => loadedBundles.TryGetValue(bundleName, out ABInfo info) ? info.url : null;

        // The game's loader iterator is the compiler's <LoadAssetBundle>d__16 (member ordinal 16).
        public static int AssetCount => loadedAssets.Count;
        public static int BundleCount => loadedBundles.Count;

        public static IEnumerator LoadAssetBundle(string bundleName, string path)
        {
            if (IsBundleLoaded(bundleName)) {
                Debug.Log(bundleName + " already loaded - skipping...");
                yield break;
            }
            string url = path + bundleName;
            byte[] data = File.ReadAllBytes(new Uri(url).LocalPath);
            yield return null;
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(data);
            AssetBundle bundle = AssetBundle.LoadFromMemory(data);
            if (bundle == null) {
                Debug.LogError("Unable to load bundle " + bundleName);
                yield break;
            }
            foreach (string asset in bundle.GetAllAssetNames()) loadedAssets[asset] = new ABAssetInfo(asset, bundleName, false);
            foreach (string scene in bundle.GetAllScenePaths()) loadedAssets[scene] = new ABAssetInfo(scene, bundleName, true);
            loadedBundles.Add(bundle.name, new ABInfo(bundle, url, hash));
        }
    }
}
