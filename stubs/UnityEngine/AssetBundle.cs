// Stand-in for Unity's AssetBundle. A bundle file here is "UnityFS\n<compression>\n" followed by
// its table (name, asset and scene paths), deflated for "lzma" and stored as is for "lz4";
// loading parses it, one bundle of a name may be loaded at a time, and recompression rewrites it.
// A file in another layout (a mod's own bundle data) loads as a bundle named after the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// LoadFromFile reads the bytes and, when Parse accepts them, goes through LoadFromMemory to
    /// Register, which keys the bundle by name in a static map. Unload removes that entry only for
    /// the same instance. RecompressAssetBundleAsync and WriteFile both build files through Write.
    /// </summary>
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum CompressionType { None, Lzma, Lz4, Lz4HC }

    public partial struct BuildCompression
    {
        public CompressionType compression { get; private set; }
        public static readonly BuildCompression LZ4Runtime = new BuildCompression { compression = CompressionType.Lz4 };
        public static readonly BuildCompression LZMA = new BuildCompression { compression = CompressionType.Lzma };
    }

    public partial class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();
        private string[] assets = new string[0], scenes = new string[0];
        public string Compression { get; private set; }

        public string[] GetAllAssetNames() => (string[])assets.Clone();
        public string[] GetAllScenePaths() => (string[])scenes.Clone();
        public bool isStreamedSceneAssetBundle => scenes.Length > 0;

        /// <summary>
        /// unloadAllLoadedObjects is ignored here, unlike Unity, which also destroys the bundle's
        /// loaded assets when it is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (loaded.TryGetValue(name, out AssetBundle current) && ReferenceEquals(current, this)) loaded.Remove(name);
            Destroy(this);
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (!Parse(binary, out string compression, out string[] table)) {
                Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
                return null;
            }
            return Register(compression, table);
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            byte[] data = File.ReadAllBytes(path);
            AssetBundle bundle = Parse(data, out _, out _) ? LoadFromMemory(data) : new AssetBundle { name = Path.GetFileName(path) };
            if (bundle != null) { bundle.path = path; bundle.bytes = data; }
            return bundle;
        }

        /// <summary>
        /// The request is already done when returned because loading runs synchronously, unlike
        /// Unity, which completes it over later frames.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(LoadFromFile(path));

        /// <summary>
        /// expectedCRC and priority are ignored and the file is written before returning, unlike
        /// Unity, which checks a nonzero CRC and finishes in the background.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath,
            BuildCompression method, uint expectedCRC, ThreadPriority priority)
        {
            var operation = new AssetBundleRecompressOperation();
            if (!File.Exists(inputPath) || !Parse(File.ReadAllBytes(inputPath), out _, out string[] table)) {
                operation.humanReadableResult = "Failed to read " + inputPath;
                operation.success = false;
                return operation;
            }
            File.WriteAllBytes(outputPath, Write(method.compression == CompressionType.Lzma ? "lzma" : "lz4", table));
            operation.success = true;
            operation.humanReadableResult = "Success";
            return operation;
        }

        /// <summary>Writes a bundle file of this stand-in's format (game content for the host).</summary>
        public static void WriteFile(string path, string bundleName, string[] assetNames, string[] scenePaths, string compression)
        {
            var table = new List<string> { "name:" + bundleName };
            table.AddRange(assetNames.Select(a => "asset:" + a));
            table.AddRange(scenePaths.Select(s => "scene:" + s));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Write(compression, table.ToArray()));
        }

        private static byte[] Write(string compression, string[] table)
        {
            byte[] body = Encoding.UTF8.GetBytes(string.Join("\n", table));
            if (compression == "lzma") {
                var packed = new MemoryStream();
                using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal)) deflate.Write(body, 0, body.Length);
                body = packed.ToArray();
            }
            return Encoding.ASCII.GetBytes("UnityFS\n" + compression + "\n").Concat(body).ToArray();
        }

        private static bool Parse(byte[] data, out string compression, out string[] table)
        {
            compression = null;
            table = null;
            string head = Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 16));
            if (!head.StartsWith("UnityFS\n", StringComparison.Ordinal)) return false;
            int end = head.IndexOf('\n', 8);
            if (end < 0) return false;
            compression = head.Substring(8, end - 8);
            byte[] body = data.Skip(end + 1).ToArray();
            try {
                if (compression == "lzma") {
                    var plain = new MemoryStream();
                    using (var inflate = new DeflateStream(new MemoryStream(body), CompressionMode.Decompress)) inflate.CopyTo(plain);
                    body = plain.ToArray();
                } else if (compression != "lz4") return false;
            } catch (InvalidDataException) { return false; }
            table = Encoding.UTF8.GetString(body).Split('\n');
            return table.Length > 0 && table[0].StartsWith("name:", StringComparison.Ordinal);
        }

        private static AssetBundle Register(string compression, string[] table)
        {
            string bundleName = table[0].Substring(5);
            if (loaded.ContainsKey(bundleName)) {
                Debug.LogError("The AssetBundle '" + bundleName + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle {
                name = bundleName, Compression = compression,
                assets = table.Where(l => l.StartsWith("asset:", StringComparison.Ordinal)).Select(l => l.Substring(6)).ToArray(),
                scenes = table.Where(l => l.StartsWith("scene:", StringComparison.Ordinal)).Select(l => l.Substring(6)).ToArray(),
            };
            loaded[bundleName] = bundle;
            return bundle;
        }
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle) { assetBundle = bundle; isDone = true; }
        public AssetBundle assetBundle { get; }
    }

    public partial class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
        public string humanReadableResult { get; internal set; } = "";
    }
}
