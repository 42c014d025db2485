// Stand-in for Unity textures (Texture, Texture2D with CPU pixels, ImageConversion with a PNG
// reader), Resources and SystemInfo (which reports Direct3D 11, as measured).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, R8 = 63, RG16 = 62 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
        public IntPtr GetNativeTexturePtr() => m_CachedPtr;
    }

    public enum TextureCreationFlags { None = 0, MipChain = 1, Crunch = 64 }

    public partial class Texture : Object
    {
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public Experimental.Rendering.GraphicsFormat graphicsFormat { get; protected set; }
    }

    /// <summary>
    /// CPU copy of the texture: raw bytes in the texture's format (RGBA32 is 4 bytes a pixel);
    /// pixel access works on RGBA32/ARGB32 data.
    /// </summary>
    public partial class Texture2D : Texture
    {
        private static Texture2D white;
        internal byte[] raw;
        // The bytes last uploaded by Apply (the GPU copy, kept when the CPU copy is dropped).
        internal byte[] gpu;
        internal bool readable = true;
        private readonly int mipLevels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipLevels = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            // Only the top mip level is allocated, even when mipmapCount is above one. In Unity
            // the raw data holds the whole mip chain, so raw sizes differ from Unity's for
            // mipmapped textures.
            raw = new byte[SizeOf(textureFormat, width, height)];
        }
        public Texture2D(int width, int height, Experimental.Rendering.GraphicsFormat format, int mipCount, TextureCreationFlags flags)
            : this(width, height, FormatOf(format), mipCount > 1)
        {
            graphicsFormat = format;
            mipLevels = mipCount;
        }

        private static TextureFormat FormatOf(Experimental.Rendering.GraphicsFormat format) =>
            format.ToString().Contains("DXT5") ? TextureFormat.DXT5 : format.ToString().Contains("DXT1") ? TextureFormat.DXT1 :
            format.ToString().Contains("BC4") ? TextureFormat.BC4 : format.ToString().Contains("BC5") ? TextureFormat.BC5 : TextureFormat.RGBA32;

        /// <summary>Bytes of the top mip level in a format.</summary>
        public static int SizeOf(TextureFormat format, int width, int height)
        {
            int blocks = Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4);
            switch (format) {
            case TextureFormat.DXT1: case TextureFormat.BC4: return blocks * 8;
            case TextureFormat.DXT5: case TextureFormat.BC5: case TextureFormat.BC7: return blocks * 16;
            case TextureFormat.Alpha8: case TextureFormat.R8: return width * height;
            case TextureFormat.RGB24: return width * height * 3;
            case TextureFormat.RFloat: return width * height * 4;
            case TextureFormat.RGBAFloat: return width * height * 16;
            default: return width * height * 4;
            }
        }

        public TextureFormat format { get; internal set; }
        public override int mipmapCount => mipLevels;
        public override bool isReadable => readable;
        public bool streamingMipmaps { get; set; }

        public static Texture2D whiteTexture {
            get {
                if (white == null) {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                }
                return white;
            }
        }

        private void CheckReadable()
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        private Color32 Pixel(int i) => new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
        private void Store(int i, Color32 c) { raw[i * 4] = c.r; raw[i * 4 + 1] = c.g; raw[i * 4 + 2] = c.b; raw[i * 4 + 3] = c.a; }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return Pixel(y * width + x);
        }
        /// <summary>
        /// There is no filtering here. The coordinates are truncated to one pixel and clamped,
        /// whatever the wrap mode, unlike Unity, which blends neighbouring pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public Color32[] GetPixels32() { CheckReadable(); return Enumerable.Range(0, width * height).Select(Pixel).ToArray(); }
        public Color[] GetPixels() { CheckReadable(); return Enumerable.Range(0, width * height).Select(i => (Color)Pixel(i)).ToArray(); }
        public void SetPixel(int x, int y, Color color) { CheckReadable(); Store(y * width + x, color); }
        public void SetPixels(Color[] colors) { CheckReadable(); for (int i = 0; i < colors.Length; i++) Store(i, colors[i]); }
        public void SetPixels32(Color32[] colors) { CheckReadable(); for (int i = 0; i < colors.Length; i++) Store(i, colors[i]); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // updateMipmaps is ignored, and no lower levels are generated; Unity rebuilds them
            // when it is true.
            if (raw != null) gpu = (byte[])raw.Clone();
            if (makeNoLongerReadable) { readable = false; raw = null; }
        }
        public bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            raw = new byte[SizeOf(format, width, height)];
            return true;
        }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Resize(width, height);
        }
        public byte[] GetRawTextureData() { CheckReadable(); return (byte[])raw.Clone(); }
        public unsafe Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : unmanaged
        {
            CheckReadable();
            fixed (byte* data = raw)
                return Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(
                    data, raw.Length / sizeof(T), Unity.Collections.Allocator.None);
        }
        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            if (data.Length < SizeOf(format, width, height)) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            raw = (byte[])data.Clone();
        }
        public void LoadRawTextureData(IntPtr data, int size)
        {
            CheckReadable();
            if (size < SizeOf(format, width, height)) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            raw = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(data, raw, 0, size);
        }
    }

    public static partial class ImageConversion
    {
        /// <summary>Reads a PNG (8-bit grey, RGB or RGBA, not interlaced) into the texture.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 33 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int width = 0, height = 0, depth = 0, colour = 0;
            var compressed = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;) {
                int length = data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                if (type == "IHDR") {
                    width = data[at + 8] << 24 | data[at + 9] << 16 | data[at + 10] << 8 | data[at + 11];
                    height = data[at + 12] << 24 | data[at + 13] << 16 | data[at + 14] << 8 | data[at + 15];
                    depth = data[at + 16];
                    colour = data[at + 17];
                } else if (type == "IDAT") compressed.Write(data, at + 8, length);
                at += 12 + length;
            }
            int channels = colour == 6 ? 4 : colour == 2 ? 3 : colour == 4 ? 2 : colour == 0 ? 1 : 0;
            if (width <= 0 || height <= 0 || depth != 8 || channels == 0) return false;
            compressed.Position = 0;
            var raw = new MemoryStream();
            using (var inflate = new ZLibStream(compressed, CompressionMode.Decompress)) inflate.CopyTo(raw);
            byte[] bytes = raw.ToArray();
            int stride = width * channels;
            var previous = new byte[stride];
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++) {
                int filter = bytes[y * (stride + 1)];
                var row = new byte[stride];
                Array.Copy(bytes, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++) {
                    int left = i >= channels ? row[i - channels] : 0, up = previous[i], corner = i >= channels ? previous[i - channels] : 0;
                    int p = left + up - corner, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - corner);
                    int predictor = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 :
                        filter == 4 ? (pa <= pb && pa <= pc ? left : pb <= pc ? up : corner) : 0;
                    row[i] = (byte)(row[i] + predictor);
                }
                for (int x = 0; x < width; x++) {
                    int o = x * channels;
                    byte r = row[o], g = channels >= 3 ? row[o + 1] : r, b = channels >= 3 ? row[o + 2] : r;
                    byte a = channels == 4 ? row[o + 3] : channels == 2 ? row[o + 1] : (byte)255;
                    // PNG rows run top-down; Unity textures bottom-up.
                    pixels[(height - 1 - y) * width + x] = new Color32(r, g, b, a);
                }
                previous = row;
            }
            tex.width = width;
            tex.height = height;
            // The format is always RGBA32 here, while Unity's documentation gives ARGB32 for
            // loaded PNGs.
            tex.format = TextureFormat.RGBA32;
            tex.raw = new byte[width * height * 4];
            tex.readable = true;
            tex.SetPixels32(pixels);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Player.Live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Player.Live.Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// Nothing is unloaded; the operation is returned without effect.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public static partial class SystemInfo
    {
        // Measured against Direct3D 11 on a Windows player.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Direct3D11;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// This value and graphicsMemorySize are fixed, unlike Unity, which reports the machine's
        /// own sizes.
        /// </summary>
        public static int systemMemorySize => 24576;
        public static int graphicsMemorySize => 8192;
        public static bool supportsComputeShaders => true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
}
