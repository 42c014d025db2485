// Stand-in for the game's planet maps (MapSO and the texture-atlas map CBTextureAtlasSO):
// bytes of a map in `_data` with `_bpp` bytes a pixel, bilinear coordinates as the game builds
// them, and the stock four-corner atlas blend.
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

    public string MapName { get => _name; set => _name = value; }
    public int Width => _width;
    public int Height => _height;
    public int BitsPerPixel => _bpp;
    public int RowWidth => _rowWidth;
    public bool IsCompiled => _isCompiled;
    public int Size => _data != null ? _data.Length : 0;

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
}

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
