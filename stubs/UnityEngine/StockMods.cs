// Stand-in for the UnityEngine members the stock terrain/music and mod add-ons reach: coroutines
// stopped by method name (only those started by name, as in Unity), ParticleSystem (Stop on a
// destroyed system throws MissingReferenceException), JsonUtility (public fields) and
// Texture2D.Compress (DXT5 block encoding of RGBA32 pixels).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public partial class MonoBehaviour
    {
        private readonly List<(string name, Coroutine routine)> namedRoutines = new List<(string, Coroutine)>();

        private Coroutine StartNamed(string methodName, Coroutine routine)
        {
            namedRoutines.Add((methodName, routine));
            return routine;
        }

        /// <summary>Stops the coroutines this behaviour started with StartCoroutine(methodName).</summary>
        public void StopCoroutine(string methodName)
        {
            foreach (var entry in namedRoutines.Where(e => e.name == methodName)) Player.StopCoroutine(entry.routine);
            namedRoutines.RemoveAll(e => e.name == methodName);
        }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public partial class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play()
        {
            Live();
            isPlaying = true;
        }

        /// <summary>
        /// Both arguments are ignored: child systems are not stopped and no particles are cleared.
        /// Unity stops children when withChildren is true and clears for StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Live();
            isPlaying = false;
        }

        private void Live()
        {
            if (destroyed) throw new MissingReferenceException("The object of type 'ParticleSystem' has been destroyed but you are still trying to access it.");
        }
    }

    public static partial class JsonUtility
    {
        /// <summary>
        /// Public properties are written too, because System.Text.Json handles them by default.
        /// Unity's JsonUtility writes only serializable fields and skips properties.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) =>
            string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize(json, type, Options);
        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), Options);
    }

    public partial class Texture2D
    {
        /// <summary>Encodes readable RGBA32 pixels as DXT5 blocks (colour and alpha end points per 4x4 block).</summary>
        public void Compress(bool highQuality)
        {
            // The highQuality argument is ignored, and the result is always DXT5. In Unity,
            // highQuality turns on dithering, and a texture without alpha is compressed to DXT1
            // instead.
            if (format == TextureFormat.DXT5) return;
            Color32[] pixels = GetPixels32();
            var blocks = new byte[SizeOf(TextureFormat.DXT5, width, height)];
            int across = (width + 3) / 4, at = 0;
            for (int by = 0; by < (height + 3) / 4; by++)
                for (int bx = 0; bx < across; bx++, at += 16) {
                    var block = new Color32[16];
                    for (int i = 0; i < 16; i++)
                        block[i] = pixels[Math.Min(by * 4 + i / 4, height - 1) * width + Math.Min(bx * 4 + i % 4, width - 1)];
                    EncodeBlock(block, blocks, at);
                }
            format = TextureFormat.DXT5;
            raw = blocks;
        }

        private static void EncodeBlock(Color32[] block, byte[] output, int at)
        {
            byte a0 = block.Max(c => c.a), a1 = block.Min(c => c.a);
            var alphas = new int[8];
            alphas[0] = a0; alphas[1] = a1;
            for (int i = 2; i < 8; i++) alphas[i] = ((8 - i) * a0 + (i - 1) * a1) / 7;
            ulong alphaBits = 0;
            for (int i = 0; i < 16; i++)
                alphaBits |= (ulong)Nearest(alphas.Length, k => Math.Abs(alphas[k] - block[i].a)) << (3 * i);
            output[at] = a0; output[at + 1] = a1;
            for (int i = 0; i < 6; i++) output[at + 2 + i] = (byte)(alphaBits >> (8 * i));
            ushort c0 = Pack(block.Max(c => c.r), block.Max(c => c.g), block.Max(c => c.b));
            ushort c1 = Pack(block.Min(c => c.r), block.Min(c => c.g), block.Min(c => c.b));
            int[][] palette = { Unpack(c0), Unpack(c1), null, null };
            palette[2] = Enumerable.Range(0, 3).Select(k => (2 * palette[0][k] + palette[1][k]) / 3).ToArray();
            palette[3] = Enumerable.Range(0, 3).Select(k => (palette[0][k] + 2 * palette[1][k]) / 3).ToArray();
            uint colourBits = 0;
            for (int i = 0; i < 16; i++) {
                Color32 c = block[i];
                int code = c0 == c1 ? 0 : Nearest(4, k => Square(palette[k][0] - c.r) + Square(palette[k][1] - c.g) + Square(palette[k][2] - c.b));
                colourBits |= (uint)code << (2 * i);
            }
            output[at + 8] = (byte)c0; output[at + 9] = (byte)(c0 >> 8);
            output[at + 10] = (byte)c1; output[at + 11] = (byte)(c1 >> 8);
            for (int i = 0; i < 4; i++) output[at + 12 + i] = (byte)(colourBits >> (8 * i));
        }

        private static int Square(int v) => v * v;
        private static int Nearest(int count, Func<int, int> distance) =>
            Enumerable.Range(0, count).OrderBy(distance).ThenBy(k => k).First();
        private static ushort Pack(byte r, byte g, byte b) => (ushort)((r >> 3) << 11 | (g >> 2) << 5 | b >> 3);
        private static int[] Unpack(ushort c) => new[] { (c >> 11) * 255 / 31, (c >> 5 & 63) * 255 / 63, (c & 31) * 255 / 31 };
    }
}
