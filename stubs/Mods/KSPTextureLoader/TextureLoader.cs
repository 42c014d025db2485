// Stand-in for the KSPTextureLoader mod: owned texture loads from a file range on a worker thread
// (TextureLoadTask, completed when the bytes are read; GetTexture builds the non-readable texture
// on the main thread), texture handles of loaded bundles, and the bundle-load iterator
// DoLoadAssetBundleInner with its one AssetBundle.LoadFromFileAsync call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Threading.Tasks;
using UnityEngine;

namespace KSPTextureLoader
{
    public enum ExtendedTextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12, BC4 = 26, BC5 = 27, BC7 = 25 }

    public partial struct Texture2DConfig
    {
        public int Width, Height, MipCount;
        public TextureFormat Format;
        public bool Linear, Readable;
    }

    public partial struct CubemapConfig
    {
        public int Size, MipCount;
        public ExtendedTextureFormat Format;
        public bool Linear, Readable;
    }

    public partial class TextureLoadTask<T> where T : Texture
    {
        private readonly Task<byte[]> read;
        private readonly Func<byte[], T> build;
        private T texture;
        internal TextureLoadTask(Task<byte[]> read, Func<byte[], T> build) { this.read = read; this.build = build; }
        public bool IsComplete => read.IsCompleted;
        /// <summary>Waits for the read if needed and returns the texture (built once).</summary>
        public T GetTexture()
        {
            if (texture == null) texture = build(read.GetAwaiter().GetResult());
            return texture;
        }
    }

    public partial class TextureHandle : IDisposable
    {
        private readonly Task<Texture> load;
        public TextureHandle(string assetBundle, Task<Texture> load) { AssetBundle = assetBundle; this.load = load; }
        public string AssetBundle { get; }
        public bool IsComplete => load.IsCompleted;
        public bool IsError => load.IsFaulted;
        public bool Disposed { get; private set; }
        public Texture GetTexture() => load.GetAwaiter().GetResult();
        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            if (load.IsCompletedSuccessfully && load.Result != null) UnityEngine.Object.Destroy(load.Result);
        }
    }

    public static partial class TextureLoader
    {
        private static Task<byte[]> ReadRange(string path, long offset, long length) => Task.Run(() => {
            var bytes = new byte[length];
            using (var file = File.OpenRead(path)) {
                file.Position = offset;
                for (int at = 0; at < bytes.Length;) {
                    int read = file.Read(bytes, at, bytes.Length - at);
                    if (read == 0) throw new EndOfStreamException(path);
                    at += read;
                }
            }
            return bytes;
        });

        public static TextureLoadTask<Texture2D> LoadOwnedTexture2D(Texture2DConfig config, string path, long offset, long length) =>
            new TextureLoadTask<Texture2D>(ReadRange(path, offset, length), bytes => {
                var texture = new Texture2D(config.Width, config.Height, config.Format, config.MipCount, config.Linear);
                texture.LoadRawTextureData(bytes);
                texture.Apply(false, !config.Readable);
                return texture;
            });

        public static TextureLoadTask<Cubemap> LoadOwnedCubemap(CubemapConfig config, string path, long offset, long length) =>
            new TextureLoadTask<Cubemap>(ReadRange(path, offset, length), bytes => {
                if (bytes.Length != length) throw new InvalidDataException("Cubemap length");
                return new Cubemap(config.Size, UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetGraphicsFormat((TextureFormat)config.Format, !config.Linear),
                    config.MipCount > 1 ? TextureCreationFlags.MipChain : TextureCreationFlags.None, config.MipCount);
            });

        /// <summary>Bundles loaded so far, by path.</summary>
        public static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads a bundle once and keeps it.</summary>
        public static IEnumerator LoadAssetBundle(string path) => DoLoadAssetBundleInner(path);

        private static IEnumerator DoLoadAssetBundleInner(string path)
        {
            if (Bundles.ContainsKey(path)) yield break;
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(path);
            yield return request;
            Bundles[path] = request.assetBundle;
        }
    }
}

namespace KSPTextureLoader
{
    public static partial class TextureLoader
    {
        /// <summary>Loads a GameData texture (raw RGBA32 file with a 8-byte width/height header) as a handle.</summary>
        public static TextureHandle LoadTexture(string url) =>
            new TextureHandle(null, Task.Run(() => System.IO.File.ReadAllBytes(System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url))).ContinueWith<Texture>(read => {
                byte[] bytes = read.Result;
                var texture = new Texture2D(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), TextureFormat.RGBA32, 1, false) { name = url };
                return texture;
            }));
    }
}
