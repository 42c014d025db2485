// Stand-in for EVE's TextureConverter.DDSToTexture: reads a DDS file (DXT1, DXT5, BC4, BC5) into the
// database entry's texture, uploading the payload after the 128-byte header; a configured texture
// is found by its url in the GameDatabase's GameData tree and loaded through it (kept readable).
using System.IO;
using System.Linq;
using UnityEngine;

namespace Utils
{
    public static partial class TextureConverter
    {
        const uint Magic = 0x20534444; // "DDS "

        public static void DDSToTexture(GameDatabase.TextureInfo texture, bool inPlace, Vector2 size, string cache = null, bool mipmaps = true)
        {
            byte[] bytes = File.ReadAllBytes(texture.file.fullPath);
            BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
            if (reader.ReadUInt32() != Magic)
                throw new InvalidDataException(texture.name + " is not a DDS file");
            reader.BaseStream.Position = 12;
            int height = reader.ReadInt32();
            int width = reader.ReadInt32();
            reader.BaseStream.Position = 28;
            int mips = reader.ReadInt32();
            reader.BaseStream.Position = 84;
            TextureFormat format = Format(reader.ReadUInt32());
            reader.BaseStream.Position = 128;
            Texture2D result = new Texture2D(width, height, format, mipmaps && mips > 1);
            result.LoadRawTextureData(reader.ReadBytes((int)(reader.BaseStream.Length - 128)));
            result.Apply(false, !texture.isReadable);
            result.name = texture.name;
            reader.Close();
            texture.texture = result;
            texture.isCompressed = true;
        }

        public static Texture2D DDSFromGameData(string url)
        {
            UrlDir.UrlFile file = Find(GameDatabase.Instance.root, url);
            if (file == null) {
                Debug.LogWarning("[EVE] No DDS file for texture " + url);
                return null;
            }
            var texture = new GameDatabase.TextureInfo(file, null, false, true, true);
            DDSToTexture(texture, true, Vector2.zero);
            return texture.texture;
        }

        static UrlDir.UrlFile Find(UrlDir dir, string url) =>
            dir.files.FirstOrDefault(file => file.url == url && file.fileExtension.ToLowerInvariant() == "dds") ??
            dir.children.Select(child => Find(child, url)).FirstOrDefault(file => file != null);

        static TextureFormat Format(uint fourCC)
        {
            switch (fourCC) {
            case 0x31545844: return TextureFormat.DXT1; // DXT1
            case 0x35545844: return TextureFormat.DXT5; // DXT5
            case 0x31495441: case 0x55344342: return TextureFormat.BC4; // ATI1, BC4U
            case 0x32495441: case 0x55354342: return TextureFormat.BC5; // ATI2, BC5U
            default: throw new InvalidDataException("Unsupported DDS format " + fourCC.ToString("X8"));
            }
        }
    }
}
