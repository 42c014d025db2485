// Stand-in for the game's font assets (KSPFontAsset): GetFontAsset builds the TextMesh Pro SDF
// asset of a font once, with a readable single-mip Alpha8 atlas that is its material's main
// texture, as the stock loading does.
using TMPro;
using UnityEngine;

public partial class KSPFontAsset : ScriptableObject
{
    public string fontName = "";
    public int atlasSize = 2048;
    private TMP_FontAsset fontAsset;

    public TMP_FontAsset GetFontAsset()
    {
        if (fontAsset != null) return fontAsset;
        var atlas = new Texture2D(atlasSize, atlasSize, TextureFormat.Alpha8, false) { name = fontName + " Atlas" };
        // Glyph cells of 64 pixels with a distance ramp towards each cell's centre.
        byte[] field = new byte[atlasSize * atlasSize];
        for (int y = 0; y < atlasSize; y++)
            for (int x = 0; x < atlasSize; x++) {
                int dx = (x & 63) - 32, dy = (y & 63) - 32;
                field[x + y * atlasSize] = (byte)Mathf.Clamp(255 - (dx * dx + dy * dy) / 4, 0, 255);
            }
        atlas.LoadRawTextureData(field);
        var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { mainTexture = atlas };
        fontAsset = CreateInstance<TMP_FontAsset>();
        fontAsset.name = fontName + " SDF";
        fontAsset.fontAssetType = TMP_FontAsset.FontAssetTypes.SDF;
        fontAsset.atlas = atlas;
        fontAsset.material = material;
        return fontAsset;
    }
}
