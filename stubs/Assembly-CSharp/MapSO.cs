// Stand-in for the game's planet maps (MapSO and the texture-atlas map CBTextureAtlasSO):
// bytes of a map in `_data` with `_bpp` bytes a pixel, bilinear coordinates as the game builds
// them, the getters and writers the game's maps have, and the stock four-corner atlas blend.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MapSO : ScriptableObject
{
    public enum MapDepth { Greyscale = 1, HeightAlpha = 2, RGB = 3, RGBA = 4 }
    protected string _name = "";
    protected int _width, _height, _bpp, _rowWidth;
    protected byte[] _data;
    protected int index;
    protected bool _isCompiled;
    protected double centerX, centerY, centerXD, centerYD, midX, midY;
    protected int minX, maxX, minY, maxY;

    public const float Byte2Float = 1f / 255f;
    public struct HeightAlpha
    {
        public float height, alpha;
        public HeightAlpha(float height, float alpha) { this.height = height; this.alpha = alpha; }
    }
    private Color32[] _source;

    public string MapName { get => _name; set => _name = value; }
    public int Width => _width;
    public int Height => _height;
    public int BitsPerPixel => _bpp;
    public int RowWidth => _rowWidth;
    public bool IsCompiled => _isCompiled;
    public int Size => _data.Length;

    /// <summary>Makes a map from raw bytes (bpp bytes a pixel, rows bottom-up).</summary>
    public void CreateMap(MapDepth depth, string name, int width, int height, byte[] data)
    {
        _name = name;
        _width = width;
        _height = height;
        _bpp = (int)depth;
        _rowWidth = width * _bpp;
        _data = data;
        _isCompiled = true;
    }

    /// <summary>Compiles a texture's pixels into the map at the given depth.</summary>
    public void CreateMap(MapDepth depth, Texture2D tex)
    {
        _name = tex.name;
        _width = tex.width;
        _height = tex.height;
        _bpp = (int)depth;
        _rowWidth = _width * _bpp;
        _source = tex.GetPixels32();
        switch (depth) {
        case MapDepth.Greyscale: CompileGreyscale(); break;
        case MapDepth.HeightAlpha: CompileHeightAlpha(); break;
        case MapDepth.RGB: CompileRGB(); break;
        default: CompileRGBA(); break;
        }
        _source = null;
        _isCompiled = true;
    }

    protected void CompileGreyscale()
    {
        _data = new byte[_width * _height];
        for (int i = 0; i < _source.Length; i++) _data[i] = _source[i].r;
    }
    protected void CompileHeightAlpha()
    {
        _data = new byte[_width * _height * 2];
        for (int i = 0; i < _source.Length; i++) { _data[i * 2] = _source[i].r; _data[i * 2 + 1] = _source[i].a; }
    }
    protected void CompileRGB()
    {
        _data = new byte[_width * _height * 3];
        for (int i = 0; i < _source.Length; i++) { _data[i * 3] = _source[i].r; _data[i * 3 + 1] = _source[i].g; _data[i * 3 + 2] = _source[i].b; }
    }
    protected void CompileRGBA()
    {
        _data = new byte[_width * _height * 4];
        for (int i = 0; i < _source.Length; i++) { _data[i * 4] = _source[i].r; _data[i * 4 + 1] = _source[i].g; _data[i * 4 + 2] = _source[i].b; _data[i * 4 + 3] = _source[i].a; }
    }

    /// <summary>Writes the map back into a texture (filter: 0 point, otherwise bilinear).</summary>
    public Texture2D CompileToTexture(byte filter)
    {
        var tex = new Texture2D(_width, _height, TextureFormat.RGBA32, false) { name = _name };
        tex.filterMode = filter == 0 ? FilterMode.Point : FilterMode.Bilinear;
        var pixels = new Color32[_width * _height];
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++) pixels[x + y * _width] = GetPixelColor32(x, y);
        tex.SetPixels32(pixels);
        tex.Apply(false, false);
        return tex;
    }

    public void SetPixel(int x, int y, byte value) { _data[PixelIndex(x, y)] = value; }

    /// <summary>Wraps x and y into [0,1) and picks the four neighbouring pixels and the centre.</summary>
    public void ConstructBilinearCoords(double x, double y)
    {
        x = Math.Abs(x - Math.Floor(x));
        y = Math.Abs(y - Math.Floor(y));
        centerXD = x * _width;
        minX = (int)Math.Floor(centerXD);
        maxX = (int)Math.Ceiling(centerXD);
        midX = centerXD - minX;
        if (maxX == _width) maxX = 0;
        centerYD = y * _height;
        minY = (int)Math.Floor(centerYD);
        maxY = (int)Math.Ceiling(centerYD);
        midY = centerYD - minY;
        if (maxY == _height) maxY = 0;
    }

    protected int PixelIndex(int x, int y) => (x + y * _width) * _bpp;

    public byte GreyByte(int x, int y) => _data[x + y * _rowWidth];
    public float GreyFloat(int x, int y) => _data[x + y * _rowWidth] * Byte2Float;
    public byte GetPixelByte(int x, int y) { index = PixelIndex(x, y); return _data[index]; }

    public byte[] PixelByte(int x, int y)
    {
        index = PixelIndex(x, y);
        var pixel = new byte[_bpp];
        for (int i = 0; i < _bpp; i++) pixel[i] = _data[index + i];
        return pixel;
    }

    /// <summary>Grey and height maps give their first byte; colour maps the mean of red, green and blue.</summary>
    public float GetPixelFloat(int x, int y)
    {
        index = PixelIndex(x, y);
        if (_bpp < 3) return _data[index] * Byte2Float;
        return (_data[index] + _data[index + 1] + _data[index + 2]) * Byte2Float / 3f;
    }

    public Color GetPixelColor(int x, int y)
    {
        index = PixelIndex(x, y);
        switch (_bpp) {
        case 1: return new Color(_data[index] * Byte2Float, _data[index] * Byte2Float, _data[index] * Byte2Float, 1f);
        case 2: return new Color(_data[index] * Byte2Float, _data[index] * Byte2Float, _data[index] * Byte2Float, _data[index + 1] * Byte2Float);
        case 3: return new Color(_data[index] * Byte2Float, _data[index + 1] * Byte2Float, _data[index + 2] * Byte2Float, 1f);
        default: return new Color(_data[index] * Byte2Float, _data[index + 1] * Byte2Float, _data[index + 2] * Byte2Float, _data[index + 3] * Byte2Float);
        }
    }

    public virtual Color32 GetPixelColor32(int x, int y)
    {
        index = PixelIndex(x, y);
        switch (_bpp) {
        case 1: return new Color32(_data[index], _data[index], _data[index], 255);
        case 2: return new Color32(_data[index], _data[index], _data[index], _data[index + 1]);
        case 3: return new Color32(_data[index], _data[index + 1], _data[index + 2], 255);
        default: return new Color32(_data[index], _data[index + 1], _data[index + 2], _data[index + 3]);
        }
    }

    public HeightAlpha GetPixelHeightAlpha(int x, int y)
    {
        index = PixelIndex(x, y);
        if (_bpp == 2) return new HeightAlpha(_data[index] * Byte2Float, _data[index + 1] * Byte2Float);
        return new HeightAlpha(_data[index] * Byte2Float, 1f);
    }

    /// <summary>Bilinear value at wrapped map coordinates.</summary>
    public float GetPixelFloat(double x, double y)
    {
        ConstructBilinearCoords(x, y);
        float low = Mathf.Lerp(GetPixelFloat(minX, minY), GetPixelFloat(maxX, minY), (float)midX);
        float high = Mathf.Lerp(GetPixelFloat(minX, maxY), GetPixelFloat(maxX, maxY), (float)midX);
        return Mathf.Lerp(low, high, (float)midY);
    }

    public Color GetPixelColor(double x, double y)
    {
        ConstructBilinearCoords(x, y);
        Color low = Color.Lerp(GetPixelColor(minX, minY), GetPixelColor(maxX, minY), (float)midX);
        Color high = Color.Lerp(GetPixelColor(minX, maxY), GetPixelColor(maxX, maxY), (float)midX);
        return Color.Lerp(low, high, (float)midY);
    }
}

/// <summary>A biome map: RGB colours naming the body's biomes.</summary>
public partial class CBAttributeMapSO : MapSO { }

public partial class CBTextureAtlasSO : MapSO
{
    public partial class CBTextureAtlasPoint
    {
        public List<int> TextureAtlasIndices = new List<int>();
        public List<float> TextureAtlasStrengths = new List<float>();
    }

    /// <summary>
    /// Red and blue name the two materials of a pixel (rounded to tens), green splits the pixel
    /// between them; each corner weighs one minus its distance to the centre, and the strengths
    /// are normalised.
    /// </summary>
    public CBTextureAtlasPoint GetPixelCBTextureAtlasPoint(double x, double y)
    {
        ConstructBilinearCoords(x, y);
        var point = new CBTextureAtlasPoint();
        Corner(point, GetPixelColor32(minX, minY), 1f - Mathf.Abs((float)centerXD - minX), 1f - Mathf.Abs((float)centerYD - minY));
        Corner(point, GetPixelColor32(maxX, minY), 1f - Mathf.Abs((float)centerXD - maxX), 1f - Mathf.Abs((float)centerYD - minY));
        Corner(point, GetPixelColor32(minX, maxY), 1f - Mathf.Abs((float)centerXD - minX), 1f - Mathf.Abs((float)centerYD - maxY));
        Corner(point, GetPixelColor32(maxX, maxY), 1f - Mathf.Abs((float)centerXD - maxX), 1f - Mathf.Abs((float)centerYD - maxY));
        float total = 0f;
        for (int i = 0; i < point.TextureAtlasStrengths.Count; i++) total += point.TextureAtlasStrengths[i];
        for (int i = 0; i < point.TextureAtlasStrengths.Count; i++)
            point.TextureAtlasStrengths[i] = point.TextureAtlasStrengths[i] / total;
        return point;
    }

    private static void Corner(CBTextureAtlasPoint point, Color32 color, float x, float y)
    {
        Blend(point, Mathf.RoundToInt(color.r / 10.0f) * 10, color.g, x, y);
        Blend(point, Mathf.RoundToInt(color.b / 10.0f) * 10, 255 - color.g, x, y);
    }

    private static void Blend(CBTextureAtlasPoint point, int material, float strength, float x, float y)
    {
        int at = point.TextureAtlasIndices.IndexOf(material);
        if (at >= 0) point.TextureAtlasStrengths[at] += strength * x * y;
        else {
            point.TextureAtlasIndices.Add(material);
            point.TextureAtlasStrengths.Add(0f + strength * x * y);
        }
    }
}
