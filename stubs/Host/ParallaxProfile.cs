// The host stand-in's Parallax content, made by the run when the Parallax mod is installed: the
// mod's scaled asset bundle (GameData/Parallax/Bundles/scaled.unity3d: a header, an LZ4 block
// holding the Mun's 32x32 RGBA colour map and its CPU-readable flag, and a stored block), and the
// render-only profile that describes it (PluginData/Parallax: bundles.tsv, bundle-0.bin,
// mip-ranges.tsv, distant-mips.tsv, and stock-galaxy.tsv, the index of the stock galaxy's faces in
// the game's asset file), as the project's tooling makes them. Files already there are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Host
{
    public static class ParallaxProfile
    {
        public const string Bundle = "Parallax/Bundles/scaled.unity3d";
        public const int MipBytes = 32 * 32 * 4;
        /// <summary>Offset in the first block of the flag the render-only copy clears.</summary>
        public const int ReadableFlag = MipBytes + 16;

        public static void Build(string root)
        {
            string gameData = Path.Combine(root, "GameData");
            if (!Directory.Exists(Path.Combine(gameData, "Parallax"))) return;
            string profile = Path.Combine(gameData, "KerbalOverEngineering", "PluginData", "Parallax");
            string bundle = Path.Combine(gameData, Bundle);
            Directory.CreateDirectory(Path.GetDirectoryName(bundle));
            Directory.CreateDirectory(profile);
            if (!File.Exists(bundle) || !File.Exists(Path.Combine(profile, "bundle-0.bin"))) Bundles(bundle, profile);
            if (!File.Exists(Path.Combine(profile, "stock-galaxy.tsv"))) Galaxy(profile);
        }

        /// <summary>The stock galaxy index: the whole pack's SHA-256, then each face's offset and SHA-256 in the galaxy asset file.</summary>
        private static void Galaxy(string profile)
        {
            var lines = new List<string>();
            var face = new byte[StockWorld.FaceBytes];
            using (var pack = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (FileStream source = File.OpenRead(Path.Combine(UnityEngine.Application.dataPath, StockWorld.GalaxyFile))) {
                for (int i = 0; i < StockWorld.Faces.Length; i++) {
                    long offset = (long)i * StockWorld.FaceBytes;
                    source.Position = offset;
                    source.ReadExactly(face);
                    pack.AppendData(face);
                    lines.Add(offset + "\t" + Convert.ToHexString(SHA256.HashData(face)));
                }
                lines.Insert(0, Convert.ToHexString(pack.GetHashAndReset()));
            }
            File.WriteAllLines(Path.Combine(profile, "stock-galaxy.tsv"), lines);
        }

        private static void Bundles(string bundle, string profile)
        {

            byte[] prefix = Fill(64, 7);
            System.Text.Encoding.ASCII.GetBytes("UnityFS").CopyTo(prefix, 0);
            byte[] first = Fill(MipBytes * 2, 11);
            first[ReadableFlag] = 1;
            byte[] packed = Lz4Literals(first);
            byte[] second = Fill(4096, 13);
            using (var file = File.Create(bundle)) { file.Write(prefix); file.Write(packed); file.Write(second); }
            long size = prefix.Length + packed.Length + second.Length;

            // The render-only copy changes one header byte (the block layout turns uncompressed).
            byte[] revised = (byte[])prefix.Clone();
            revised[8] = 0x40;
            using (var recipe = new BinaryWriter(File.Create(Path.Combine(profile, "bundle-0.bin")))) {
                recipe.Write(size);
                recipe.Write((long)prefix.Length);
                recipe.Write(SHA256.HashData(prefix));
                recipe.Write(revised.Length);
                recipe.Write(revised);
                recipe.Write(2);
                recipe.Write(first.Length); recipe.Write(packed.Length); recipe.Write((ushort)3);
                recipe.Write(second.Length); recipe.Write(second.Length); recipe.Write((ushort)0);
                recipe.Write(1);
                recipe.Write(0); recipe.Write(1); recipe.Write(SHA256.HashData(packed)); recipe.Write(ReadableFlag);
            }
            File.WriteAllLines(Path.Combine(profile, "bundles.tsv"), new[] { Bundle, "../KSP_Data/sharedassets1.assets.resS" });
            File.WriteAllLines(Path.Combine(profile, "mip-ranges.tsv"), new[] { "0\t0\t" + MipBytes });
            string hash = Convert.ToHexString(SHA256.HashData(new ReadOnlySpan<byte>(first, 0, MipBytes)));
            // key, width, height, mips, format (RGBA32), colour, filter, aniso, bias, wrap u/v/w, offset, length, sha256, spare
            File.WriteAllLines(Path.Combine(profile, "distant-mips.tsv"), new[] {
                "Mun_Color\t32\t32\t1\t4\t1\t1\t1\t0\t0\t1\t0\t0\t" + MipBytes + "\t" + hash + "\t" });
        }

        private static byte[] Fill(int length, uint seed)
        {
            var bytes = new byte[length];
            for (int i = 0; i < length; i++) { seed = seed * 1664525 + 1013904223; bytes[i] = (byte)(seed >> 24); }
            return bytes;
        }

        /// <summary>An LZ4 block of one literal run (a valid final sequence).</summary>
        private static byte[] Lz4Literals(byte[] data)
        {
            var output = new List<byte> { 0xF0 };
            int rest = data.Length - 15;
            for (; rest >= 255; rest -= 255) output.Add(255);
            output.Add((byte)rest);
            output.AddRange(data);
            return output.ToArray();
        }
    }
}
