// Stand-in for TextMesh Pro (bundled with the game): SDF font assets with their atlas, material,
// glyph table and fallback lists, the global settings, glyph search through fallbacks, and text
// components whose font load binds the atlas. Also AsyncGPUReadback over a texture's bytes.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public partial class TMP_Glyph { public int id; }

    public partial class TMP_FontAsset : ScriptableObject
    {
        public enum FontAssetTypes { None = 0, SDF = 1, Bitmap = 2 }
        public FontAssetTypes fontAssetType = FontAssetTypes.SDF;
        public Texture2D atlas;
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssets = new List<TMP_FontAsset>();
        public Dictionary<int, TMP_Glyph> characterDictionary = new Dictionary<int, TMP_Glyph>();
    }

    public static partial class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public static partial class TMP_FontUtilities
    {
        /// <summary>The font that has the glyph: the font itself, else its fallbacks in order.</summary>
        public static TMP_FontAsset SearchForGlyph(TMP_FontAsset font, int character, out TMP_Glyph glyph)
        {
            glyph = null;
            if (font == null) return null;
            if (font.characterDictionary.TryGetValue(character, out glyph)) return font;
            return SearchForGlyph(font.fallbackFontAssets, character, out glyph);
        }

        public static TMP_FontAsset SearchForGlyph(List<TMP_FontAsset> fonts, int character, out TMP_Glyph glyph)
        {
            glyph = null;
            if (fonts == null) return null;
            foreach (TMP_FontAsset font in fonts)
                if (font != null && font.characterDictionary.TryGetValue(character, out glyph)) return font;
            return null;
        }
    }

    public partial class TMP_Text : MonoBehaviour
    {
        protected TMP_FontAsset m_fontAsset;
        protected Material m_sharedMaterial;
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; LoadFontAsset(); } }
        protected virtual void LoadFontAsset() { if (m_fontAsset != null) m_sharedMaterial = m_fontAsset.material; }
    }

    public partial class TextMeshPro : TMP_Text
    {
        protected override void LoadFontAsset() { if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset; base.LoadFontAsset(); }
        protected void OnEnable() => LoadFontAsset();
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
        protected override void LoadFontAsset() { if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset; base.LoadFontAsset(); }
        protected void OnEnable() => LoadFontAsset();
    }
}

namespace UnityEngine.Rendering
{
    public partial struct AsyncGPUReadbackRequest
    {
        internal byte[] data;
        public bool hasError => data == null;
        /// <summary>
        /// The request counts as finished as soon as it is made, and WaitForCompletion does
        /// nothing. In Unity the readback finishes frames later.
        /// </summary>
        public bool done => true;
        public void WaitForCompletion() { }
        public unsafe Unity.Collections.NativeArray<T> GetData<T>() where T : unmanaged
        {
            fixed (byte* p = data)
                return Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(p, data.Length / sizeof(T), Unity.Collections.Allocator.None);
        }
    }

    public static partial class AsyncGPUReadback
    {
        /// <summary>Reads a texture's top mip (the copy last uploaded to the GPU), expanded to RGBA32 when asked (Alpha8 goes to alpha).</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat) => Read(src, dstFormat);

        /// <summary>
        /// Request drops mipIndex, so the top level is always read; Unity reads the mip that is
        /// asked for. Any dstFormat other than RGBA32 over Alpha8 gets the stored bytes
        /// unconverted.
        /// </summary>
        private static AsyncGPUReadbackRequest Read(Texture src, TextureFormat? dstFormat)
        {
            var texture = src as Texture2D;
            byte[] bytes = texture?.gpu ?? texture?.raw;
            if (texture == null || !Object.IsResident(texture) || bytes == null) return default;
            if (dstFormat == TextureFormat.RGBA32 && texture.format == TextureFormat.Alpha8) {
                var rgba = new byte[bytes.Length * 4];
                for (int i = 0; i < bytes.Length; i++) rgba[i * 4 + 3] = bytes[i];
                bytes = rgba;
            }
            return new AsyncGPUReadbackRequest { data = bytes };
        }
    }
}

namespace UnityEngine
{
    public static partial class SystemInfo { public static bool supportsAsyncGPUReadback => true; }
}
