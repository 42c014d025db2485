/*
 * Describes stock scaled-space textures from a tab-separated index and recreates them on the GPU.
 * Load turns each non-blank index line into a definition, and Matches checks a live texture
 * against one entry. RequestGpuOnly hands a texture config and a file byte range to TextureLoader.
 * Read fetches the entry's bytes and checks them through StockScaledTextureSource, and Rebuild
 * turns those bytes into a Texture2D. StockTextureSampler carries the original texture's format
 * and sampling state into both request paths.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KSPTextureLoader;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

sealed class StockScaledTextureDefinition {
    internal readonly string Name, Source, Hash;
    internal readonly int Width, Height, Mips, Length, Format;
    internal readonly long Offset;
    internal readonly string[] Bindings;
    internal readonly bool IsGasGiant;
    /// <summary>
    /// Needs exactly ten tab-separated fields in this order: name, source, offset, length, hash,
    /// width, height, mips, format code and '|'-separated bindings. Numbers are parsed with the
    /// invariant culture, so the index reads the same under any locale.
    /// </summary>
    private StockScaledTextureDefinition(string line) {
        string[] fields = line.Split('\t');
        if (fields.Length != 10) throw new InvalidDataException("Invalid stock texture index entry");
        Name = fields[0]; Source = fields[1]; Offset = long.Parse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture); Length = int.Parse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture);
        Hash = fields[4]; Width = int.Parse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture); Height = int.Parse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture);
        Mips = int.Parse(fields[7], NumberStyles.Integer, CultureInfo.InvariantCulture); Format = int.Parse(fields[8], NumberStyles.Integer, CultureInfo.InvariantCulture); Bindings = fields[9].Split('|');
        // True only when every binding starts with "Jool.". An empty bindings field splits to one
        // empty string, which fails the prefix test, so it gives false.
        IsGasGiant = Bindings.All(binding => binding.StartsWith("Jool.", StringComparison.Ordinal));
    }
    internal static StockScaledTextureDefinition[] Load(string path) {
        // Blank lines are skipped, but one malformed line throws from the constructor and fails
        // the whole load; ToArray reads the entire file here.
        StockScaledTextureDefinition[] definitions = File.ReadLines(path).Where(line => line.Length != 0).Select(line => new StockScaledTextureDefinition(line)).ToArray();
        if (definitions.Length == 0) throw new InvalidDataException("Stock texture index is empty");
        return definitions;
    }
    /// <summary>
    /// Null, or any difference in name, size, mip count or numeric format, gives false.
    /// </summary>
    internal bool Matches(Texture2D texture) {
        return texture != null && texture.name == Name && texture.width == Width && texture.height == Height && texture.mipmapCount == Mips && (int)texture.format == Format;
    }
    internal TextureLoadTask<Texture2D> RequestGpuOnly(StockTextureSampler sampler, string packedRgba, out GraphicsFormat expectedFormat) {
        return RequestGpuOnly(Source, Width, Height, Mips, Format, Offset, Length, sampler.GraphicsFormat, packedRgba, out expectedFormat);
    }
    /// <summary>
    /// Source must be a bare file name ending in .assets.resS, so the stock file is always looked
    /// up directly under Application.dataPath.
    /// </summary>
    internal static TextureLoadTask<Texture2D> RequestGpuOnly(string source, int width, int height, int mips, int formatCode, long offset, int byteLength, GraphicsFormat originalFormat, string packedRgba, out GraphicsFormat expectedFormat) {
        if (Path.GetFileName(source) != source || !source.EndsWith(".assets.resS", StringComparison.Ordinal)) throw new InvalidDataException("Invalid stock texture source");
        // The packed path is taken only for format code 3 when a packedRgba path is given; it then
        // loads RGBA32 from that separate file starting at offset 0.
        bool packedGrayscale = formatCode == 3 && !string.IsNullOrEmpty(packedRgba);
        TextureFormat format = packedGrayscale ? TextureFormat.RGBA32 : (TextureFormat)formatCode;
        bool linear = !GraphicsFormatUtility.IsSRGBFormat(originalFormat);
        // An sRGB original yields linear false and the sRGB variant of RGBA32; otherwise the
        // original format is expected unchanged.
        expectedFormat = packedGrayscale ? GraphicsFormatUtility.GetGraphicsFormat(format, !linear) : originalFormat;
        // Long arithmetic keeps large sizes from overflowing, e.g. 4096x2048 gives 4096*2048*4 =
        // 33,554,432 bytes.
        long expectedBytes = packedGrayscale ? (long)width * (long)height * 4L : byteLength;
        if (packedGrayscale && new FileInfo(packedRgba).Length != expectedBytes) throw new InvalidDataException("Expanded RGB24 payload length mismatch");
        Texture2DConfig config = new Texture2DConfig { Width = width, Height = height, MipCount = mips, Format = format, Linear = linear, Readable = false };
        // Without packing, the range offset..offset+byteLength of the stock file is loaded as
        // stored.
        string path = packedGrayscale ? packedRgba : Path.Combine(Application.dataPath, source);
        return TextureLoader.LoadOwnedTexture2D(config, path, packedGrayscale ? 0L : offset, expectedBytes);
    }
    internal Task<byte[]> Read(CancellationToken cancellation) {
        return StockScaledTextureSource.Read(Application.dataPath, Source, Offset, Length, Hash, cancellation);
    }
    /// <summary>
    /// Builds the texture in the indexed format with linearity taken from the sampler's format,
    /// then uploads with Apply(false, true), which keeps the loaded mips and drops the CPU copy.
    /// The result must match the sampler's format, be unreadable and have the indexed mip count; on
    /// any failure the texture is destroyed before rethrowing.
    /// </summary>
    internal Texture2D Rebuild(StockTextureSampler sampler, byte[] bytes) {
        Texture2D texture = new Texture2D(Width, Height, (TextureFormat)Format, Mips, !GraphicsFormatUtility.IsSRGBFormat(sampler.GraphicsFormat));
        try {
            texture.name = Name; sampler.Apply(texture); texture.LoadRawTextureData(bytes); texture.Apply(false, true);
            if (texture.graphicsFormat != sampler.GraphicsFormat || texture.isReadable || texture.mipmapCount != Mips) throw new InvalidDataException("Recreated stock texture differs: " + Name);
            return texture;
        } catch {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }
}

/// <summary>
/// Captured from a texture before it is replaced. GraphicsFormat is only read for checks, while
/// Apply copies the filter, anisotropy, wrap and bias settings.
/// </summary>
struct StockTextureSampler {
    internal readonly GraphicsFormat GraphicsFormat; readonly FilterMode filter; readonly int anisotropy;
    readonly TextureWrapMode u, v, w; readonly float bias;
    internal StockTextureSampler(Texture texture) {
        GraphicsFormat = texture.graphicsFormat; filter = texture.filterMode; anisotropy = texture.anisoLevel;
        u = texture.wrapModeU; v = texture.wrapModeV; w = texture.wrapModeW; bias = texture.mipMapBias;
    }
    internal void Apply(Texture texture) {
        texture.filterMode = filter; texture.anisoLevel = anisotropy; texture.wrapModeU = u; texture.wrapModeV = v; texture.wrapModeW = w; texture.mipMapBias = bias;
    }
}
