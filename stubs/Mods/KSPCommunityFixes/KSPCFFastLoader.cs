// Stand-in for KSPCommunityFixes' fast asset loader: it loads every PNG of the GameData tree into
// the game database, from its DXT5 texture cache (PluginData/TextureCache: textureData.json, "V2"
// then one JSON row per texture, and a byte file per row id) when the row's size and time stamp
// still match the PNG, else by decoding and compressing the PNG. Rows not loaded in a session are
// dropped when the cache is written; a progressMarker file exists while loading runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace KSPCommunityFixes.Performance
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class KSPCFFastLoader : MonoBehaviour
    {
        public static KSPCFFastLoader loader;
        public static bool TextureCacheEnabled { get; set; } = true;
        private static Dictionary<string, GameDatabase.TextureInfo> texturesByUrl = new Dictionary<string, GameDatabase.TextureInfo>();
        private Dictionary<string, CachedTextureInfo> textureCacheData = new Dictionary<string, CachedTextureInfo>();
        private string cachePath;
        private bool cacheChanged;
        private int fromCache;

        [Serializable]
        private class CachedTextureInfo
        {
            public string name;
            public uint id;
            public long size;
            public long time;
            public int width;
            public int height;
            public int mipCount;
            public bool readable;
            public bool normal;
            public bool loaded;

            public static long Stamp(FileInfo file) =>
                Math.Max(file.CreationTimeUtc.ToFileTimeUtc(), file.LastWriteTimeUtc.ToFileTimeUtc());

            public bool Matches(UrlDir.UrlFile file)
            {
                var info = new FileInfo(file.fullPath);
                return info.Exists && info.Length == size && Stamp(info) == time;
            }

            public bool TryCreateTexture(byte[] data, out Texture2D texture)
            {
                texture = null;
                if (data == null || data.Length != Texture2D.SizeOf(TextureFormat.DXT5, width, height)) return false;
                texture = new Texture2D(width, height, TextureFormat.DXT5, mipCount > 1);
                texture.LoadRawTextureData(data);
                texture.Apply(false, !readable);
                return true;
            }
        }

        private void Awake()
        {
            loader = this;
            DontDestroyOnLoad(gameObject);
            cachePath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KSPCommunityFixes", "PluginData", "TextureCache");
        }

        private void Start() { StartCoroutine(FastAssetLoader()); }

        private IEnumerator FastAssetLoader()
        {
            yield return null;
            ReadTextureCache();
            Directory.CreateDirectory(cachePath);
            File.WriteAllText(Path.Combine(cachePath, "progressMarker"), "");
            var directories = new List<UrlDir>();
            AddDirectories(GameDatabase.Instance.root, directories);
            int files = 0, textures = 0;
            foreach (UrlDir directory in directories) files += directory.files.Count;
            foreach (UrlDir directory in directories) {
                foreach (UrlDir.UrlFile file in directory.files) {
                    // Only PNG files are loaded here. Every other file is skipped, including DDS,
                    // JPG, TGA and MBM textures, models and sounds. KSPCommunityFixes' fast loader
                    // does not skip them: it also loads those texture formats, models and audio.
                    if (!file.fileExtension.Equals("png", StringComparison.OrdinalIgnoreCase) || !LoadTexture(file)) continue;
                    if (++textures % 64 == 0) yield return null;
                }
            }
            if (TextureCacheEnabled) WriteTextureCache();
            File.Delete(Path.Combine(cachePath, "progressMarker"));
            Debug.Log("[KSPCF] Loaded " + textures + " textures of " + files + " files, " + fromCache + " from the texture cache");
        }

        private static void AddDirectories(UrlDir directory, List<UrlDir> directories)
        {
            directories.Add(directory);
            foreach (UrlDir child in directory.children) AddDirectories(child, directories);
        }

        private void ReadTextureCache()
        {
            textureCacheData.Clear();
            string file = Path.Combine(cachePath, "textureData.json");
            if (!File.Exists(file) || File.Exists(Path.Combine(cachePath, "progressMarker"))) return;
            string[] lines = File.ReadAllLines(file);
            if (lines.Length == 0 || lines[0] != "V2") return;
            foreach (string line in lines.Skip(1)) {
                var row = JsonUtility.FromJson<CachedTextureInfo>(line);
                if (row == null || string.IsNullOrEmpty(row.name)) continue;
                row.loaded = false;
                textureCacheData[row.name] = row;
            }
        }

        private bool LoadTexture(UrlDir.UrlFile file)
        {
            Texture2D texture = null;
            if (textureCacheData.TryGetValue(file.url, out CachedTextureInfo cached) && cached.Matches(file)) {
                string bytes = Path.Combine(cachePath, cached.id.ToString());
                if (File.Exists(bytes) && cached.TryCreateTexture(File.ReadAllBytes(bytes), out texture)) {
                    cached.loaded = true;
                    fromCache++;
                }
            }
            if (texture == null) {
                texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(File.ReadAllBytes(file.fullPath))) return false;
                texture.Compress(true);
                var info = new FileInfo(file.fullPath);
                cached = new CachedTextureInfo {
                    name = file.url, id = textureCacheData.Count == 0 ? 1 : textureCacheData.Values.Max(r => r.id) + 1,
                    size = info.Length, time = CachedTextureInfo.Stamp(info), width = texture.width, height = texture.height,
                    mipCount = texture.mipmapCount, readable = true, normal = file.name.EndsWith("_NRM"), loaded = true,
                };
                Directory.CreateDirectory(cachePath);
                File.WriteAllBytes(Path.Combine(cachePath, cached.id.ToString()), texture.GetRawTextureData());
                textureCacheData[file.url] = cached;
                cacheChanged = true;
            }
            texture.name = file.url;
            var entry = new GameDatabase.TextureInfo(file, texture, cached.normal, cached.readable, true) { name = file.url };
            GameDatabase.Instance.databaseTexture.Add(entry);
            texturesByUrl[file.url] = entry;
            return true;
        }

        private void WriteTextureCache()
        {
            foreach (CachedTextureInfo stale in textureCacheData.Values.Where(r => !r.loaded).ToList()) {
                textureCacheData.Remove(stale.name);
                File.Delete(Path.Combine(cachePath, stale.id.ToString()));
                cacheChanged = true;
            }
            if (!cacheChanged) return;
            File.WriteAllLines(Path.Combine(cachePath, "textureData.json"),
                new[] { "V2" }.Concat(textureCacheData.Values.Select(row => JsonUtility.ToJson(row))));
            cacheChanged = false;
        }
    }
}
