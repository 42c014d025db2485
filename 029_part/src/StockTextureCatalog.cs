/*
 * Parses a tab-separated index of stock textures into definitions. Each one names a texture, a
 * source file byte range with its digest, dimensions, mip count, a numeric TextureFormat and
 * pipe-separated bindings. A definition can test whether a live Texture2D still has the same name,
 * size, mips and format, read its verified bytes through StockScaledTextureSource, and recreate a
 * non-readable texture from those bytes. StockTextureSampler carries the original's graphics
 * format and sampling settings into that rebuild.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>One compact reviewed stock texture fact.</summary>
internal sealed class StockScaledTextureDefinition
{
    internal readonly string Name, Source, Hash;
    internal readonly int Width, Height, Mips, Length, Format;
    internal readonly long Offset;
    internal readonly string[] Bindings;
    internal readonly bool IsGasGiant;

    private StockScaledTextureDefinition(string line)
    {
        // The field order is name, source, offset, length, hash, width, height, mips, format and
        // bindings. Numbers use the invariant culture, and a bad number throws from Parse, which
        // aborts the whole Load.
        string[] fields = line.Split('\t');
        if (fields.Length != 10) throw new InvalidDataException("Invalid stock texture index entry");
        Name = fields[0]; Source = fields[1]; Offset = long.Parse(fields[2], CultureInfo.InvariantCulture);
        Length = int.Parse(fields[3], CultureInfo.InvariantCulture); Hash = fields[4];
        Width = int.Parse(fields[5], CultureInfo.InvariantCulture); Height = int.Parse(fields[6], CultureInfo.InvariantCulture);
        Mips = int.Parse(fields[7], CultureInfo.InvariantCulture); Format = int.Parse(fields[8], CultureInfo.InvariantCulture);
        // An empty bindings field becomes one empty string, which does not start with "Jool.", so
        // IsGasGiant stays false.
        Bindings = fields[9].Split('|');
        IsGasGiant = Bindings.All(binding => binding.StartsWith("Jool.", StringComparison.Ordinal));
    }

    internal static StockScaledTextureDefinition[] Load(string path)
    {
        // Blank lines are skipped, but any malformed line fails the load. ToArray reads the whole
        // file before returning.
        StockScaledTextureDefinition[] definitions = File.ReadLines(path)
            .Where(line => line.Length > 0).Select(line => new StockScaledTextureDefinition(line)).ToArray();
        if (definitions.Length == 0) throw new InvalidDataException("Stock texture index is empty");
        return definitions;
    }

    /// <summary>True when the identified source remains an interchangeable ordinary texture.</summary>
    internal bool Matches(Texture2D texture)
    {
        return texture != null && texture.name == Name && texture.width == Width && texture.height == Height
            && texture.mipmapCount == Mips && (int)texture.format == Format;
    }

    internal Task<byte[]> Read(CancellationToken cancellation)
    {
        // Source is resolved as a bare file name inside Application.dataPath.
        return StockScaledTextureSource.Read(Application.dataPath, Source, Offset, Length, Hash, cancellation);
    }
    internal Texture2D Rebuild(StockTextureSampler sampler, byte[] bytes)
    {
        // The last constructor argument is the linear flag, so the texture is linear exactly when
        // the captured graphics format is not sRGB.
        Texture2D texture = new Texture2D(Width, Height, (TextureFormat)Format, Mips,
            !UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(sampler.GraphicsFormat));
        try {
            // Sampler settings go on before the pixels. Apply(false, true) keeps the loaded mip
            // chain instead of regenerating it and drops the CPU copy, which is why a readable
            // result is rejected below.
            texture.name = Name; sampler.Apply(texture); texture.LoadRawTextureData(bytes); texture.Apply(false, true);
            // On any mismatch or Unity error the catch destroys the half-built texture before
            // rethrowing, so the caller never owns it.
            if (texture.graphicsFormat != sampler.GraphicsFormat || texture.isReadable
                || texture.mipmapCount != Mips) throw new InvalidDataException("Recreated stock texture differs: " + Name);
            return texture;
        } catch { UnityEngine.Object.Destroy(texture); throw; }
    }
}

/// <summary>Non-pixel properties copied when a digest allows the stock texture to be rebuilt.</summary>
internal struct StockTextureSampler
{
    internal readonly UnityEngine.Experimental.Rendering.GraphicsFormat GraphicsFormat;
    private readonly FilterMode filter;
    private readonly int anisotropy;
    private readonly TextureWrapMode u, v, w;
    private readonly float bias;

    /// <summary>
    /// Copies only format and sampling state from the source texture; pixel data never passes
    /// through this struct.
    /// </summary>
    internal StockTextureSampler(Texture texture)
    {
        GraphicsFormat = texture.graphicsFormat; filter = texture.filterMode; anisotropy = texture.anisoLevel;
        u = texture.wrapModeU; v = texture.wrapModeV; w = texture.wrapModeW; bias = texture.mipMapBias;
    }
    internal void Apply(Texture texture)
    {
        texture.filterMode = filter; texture.anisoLevel = anisotropy;
        texture.wrapModeU = u; texture.wrapModeV = v; texture.wrapModeW = w; texture.mipMapBias = bias;
    }
}
