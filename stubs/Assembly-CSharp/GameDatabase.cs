// Stand-in for the game's asset database (GameDatabase and its TextureInfo entries).
using System.Collections.Generic;
using UnityEngine;

public partial class GameDatabase : MonoBehaviour
{
    public static GameDatabase Instance { get; private set; }
    public List<TextureInfo> databaseTexture = new List<TextureInfo>();
    private void Awake() { Instance = this; }

    public partial class TextureInfo
    {
        public UrlDir.UrlFile file;
        public string name;
        public Texture2D texture;
        public bool isNormalMap;
        public bool isReadable;
        public bool isCompressed;
        public TextureInfo(UrlDir.UrlFile file, Texture2D texture, bool isNormalMap, bool isReadable, bool isCompressed)
        {
            this.file = file; this.texture = texture; this.isNormalMap = isNormalMap;
            this.isReadable = isReadable; this.isCompressed = isCompressed;
            name = file != null ? file.url : texture != null ? texture.name : "";
        }
    }

    /// <summary>As a normal map, a texture loaded as a bitmap is converted once (BitmapToUnityNormalMap).</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        TextureInfo info = databaseTexture.Find(t => t.name == url);
        if (info == null) return null;
        if (asNormalMap && !info.isNormalMap) { info.texture = BitmapToUnityNormalMap(info.texture); info.isNormalMap = true; }
        return info.texture;
    }
    public TextureInfo GetTextureInfo(string url) => databaseTexture.Find(t => t.name == url);
}

public partial class UrlDir
{
    public partial class UrlFile
    {
        public string url;
        public string fullPath;
        public string name;
        public string fileExtension;
    }
}
