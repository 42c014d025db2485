// The host stand-in's share of the game's loading screen that the terrain and loading payloads
// read: the GameDatabase loads every GameData config, the stock fonts get their SDF assets, the
// home body's height, biome and texture-atlas maps and the Mun's biome map are compiled (the game
// reads them from its assets; here they are generated from fixed formulas) and bound to their bodies
// and terrain mods, and the PQS quad pool and timing manager are set up.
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
            MapSO height = CreateMap<MapSO>(MapSO.MapDepth.Greyscale, "Kerbin_height", 2048, 1024, (x, y) => {
                double h = 128 + 90 * Math.Sin(x * 0.006) * Math.Cos(y * 0.009) + 30 * Math.Sin(x * 0.031 + y * 0.017);
                return new Color32((byte)h, (byte)h, (byte)h, 255);
            });
            Color32 ice = new Color32(255, 255, 255, 255), highlands = new Color32(60, 140, 40, 255), water = new Color32(20, 60, 160, 255);
            CBAttributeMapSO biome = CreateMap<CBAttributeMapSO>(MapSO.MapDepth.RGB, "Kerbin_biome", 1024, 512, (x, y) =>
                y < 40 || y > 472 ? ice : Math.Sin(x * 0.02) + Math.Cos(y * 0.03) > 0.4 ? highlands : water);
            biome.Attributes = new[] { Biome("Ice Caps", ice), Biome("Highlands", highlands), Biome("Water", water) };
            // Red and blue name two atlas materials of a pixel, green splits the pixel between them.
            CBTextureAtlasSO atlas = CreateMap<CBTextureAtlasSO>(MapSO.MapDepth.RGB, "Kerbin_atlas", 1024, 512, (x, y) =>
                new Color32((byte)(x / 128 * 10), (byte)(y / 32 * 16 + 15), (byte)(y / 128 * 20 + 5), 255));
            Color32 midlands = new Color32(200, 200, 200, 255), craters = new Color32(90, 70, 50, 255);
            CBAttributeMapSO mun = CreateMap<CBAttributeMapSO>(MapSO.MapDepth.RGB, "Mun_biome", 256, 128, (x, y) =>
                Math.Sin(x * 0.1) * Math.Sin(y * 0.13) > 0.5 ? craters : midlands);
            mun.Attributes = new[] { Biome("Midlands", midlands), Biome("Canyons", craters) };
            StockWorld.BindMaps(height, biome, atlas, mun);
            var pqs = new GameObject("PQSCache").AddComponent<PQSCache>();
            UnityEngine.Object.DontDestroyOnLoad(pqs);
            UnityEngine.Object.DontDestroyOnLoad(new GameObject("TimingManager").AddComponent<TimingManager>());
        }

        private static CBAttributeMapSO.MapAttribute Biome(string name, Color32 color) =>
            new CBAttributeMapSO.MapAttribute { name = name, mapColor = color };

        private static T CreateMap<T>(MapSO.MapDepth depth, string name, int width, int height, Func<int, int, Color32> pixel)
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
            return map;
        }
    }
}
