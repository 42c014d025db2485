// The host stand-in's share of the game's loading screen that the terrain and loading payloads
// read: the GameDatabase loads every GameData config, the stock fonts get their SDF assets, the
// home body's height, biome and texture-atlas maps are compiled (the game reads them from its
// assets; here they are generated from fixed formulas), and the PQS quad pool and timing manager
// are set up.
using System;
using TMPro;
using UnityEngine;

namespace Host
{
    internal static class Loading
    {
        internal static void Run(string gameData)
        {
            GameDatabase.Instance.LoadConfigs(gameData);
            GameDatabase.Instance.LoadModels(gameData);
            foreach (string font in new[] { "NotoSans-Regular", "Calibri" }) {
                var asset = ScriptableObject.CreateInstance<KSPFontAsset>();
                asset.fontName = font;
                asset.GetFontAsset();
            }
            CreateMap<MapSO>(MapSO.MapDepth.Greyscale, "Kerbin_height", 2048, 1024, (x, y) => {
                double h = 128 + 90 * Math.Sin(x * 0.006) * Math.Cos(y * 0.009) + 30 * Math.Sin(x * 0.031 + y * 0.017);
                return new Color32((byte)h, (byte)h, (byte)h, 255);
            });
            CreateMap<CBAttributeMapSO>(MapSO.MapDepth.RGB, "Kerbin_biome", 1024, 512, (x, y) =>
                y < 40 || y > 472 ? new Color32(255, 255, 255, 255)
                : Math.Sin(x * 0.02) + Math.Cos(y * 0.03) > 0.4 ? new Color32(60, 140, 40, 255) : new Color32(20, 60, 160, 255));
            // Red and blue name two atlas materials of a pixel, green splits the pixel between them.
            CreateMap<CBTextureAtlasSO>(MapSO.MapDepth.RGB, "Kerbin_atlas", 1024, 512, (x, y) =>
                new Color32((byte)(x / 128 * 10), (byte)(y / 32 * 16 + 15), (byte)(y / 128 * 20 + 5), 255));
            var pqs = new GameObject("PQSCache").AddComponent<PQSCache>();
            UnityEngine.Object.DontDestroyOnLoad(pqs);
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("TimingManager").AddComponent<TimingManager>());
        }

        private static void CreateMap<T>(MapSO.MapDepth depth, string name, int width, int height, Func<int, int, Color32> pixel)
            where T : MapSO, new()
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) pixels[x + y * width] = pixel(x, y);
            texture.SetPixels32(pixels);
            var map = ScriptableObject.CreateInstance<T>();
            map.CreateMap(depth, texture);
            UnityEngine.Object.DestroyImmediate(texture);
        }
    }
}
