/*
 * Replaces the stock per-pixel texture atlas lookup with a direct blend of four neighbouring
 * pixels, and times one call in 64. Install patches GetPixelCBTextureAtlasPoint with a prefix and
 * postfix. When enabled, the prefix lets the stock ConstructBilinearCoords fill the instance's
 * corner and center fields, then AtlasBlend.Read turns the four corner colors into merged material
 * weights. The counters behind the accessors are shared static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class AtlasBlend
{
    static readonly int[] quantized = MakeQuantization();

    private static int[] MakeQuantization()
    {
        /* Exactly replicates Mathf.RoundToInt(value / 10.0f) * 10L. */
        int[] table = new int[256];

        for (int value = 0; value < table.Length; value++)
        {
            int rounded = value / 10;
            int remainder = value % 10;

            // Ties round to the even tenth, so 25 gives 20, 35 gives 40 and 255 gives 260; the 256
            // entries let any byte index the table directly.
            if (remainder > 5 || (remainder == 5 && (rounded & 1) != 0))
                rounded++;

            table[value] = rounded * 10;
        }

        return table;
    }

    public static int Quantize(byte value) => quantized[value];

    /// <summary>
    /// Each corner weighs one minus its distance from the center on each axis, so a centerX of 3.25
    /// between 3 and 4 gives xLow 0.75 and xHigh 0.25. Materials keep first-seen order, and
    /// strengths are then divided by their sum so they total one.
    /// </summary>
    public static CBTextureAtlasSO.CBTextureAtlasPoint Read(CBTextureAtlasSO map, int minX, int maxX, int minY, int maxY, double centerX, double centerY)
    {
        Color32 lowLow = map.GetPixelColor32(minX, minY);
        Color32 highLow = map.GetPixelColor32(maxX, minY);
        Color32 lowHigh = map.GetPixelColor32(minX, maxY);
        Color32 highHigh = map.GetPixelColor32(maxX, maxY);
        CBTextureAtlasSO.CBTextureAtlasPoint result = new CBTextureAtlasSO.CBTextureAtlasPoint();
        float xLow = 1f - Mathf.Abs((float)centerX - minX), xHigh = 1f - Mathf.Abs((float)centerX - maxX);
        float yLow = 1f - Mathf.Abs((float)centerY - minY), yHigh = 1f - Mathf.Abs((float)centerY - maxY);

        Corner(result, lowLow, xLow, yLow);
        Corner(result, highLow, xHigh, yLow);
        Corner(result, lowHigh, xLow, yHigh);
        Corner(result, highHigh, xHigh, yHigh);

        var strengths = result.TextureAtlasStrengths;
        float total = 0f;

        for (int i = 0; i < strengths.Count; i++)
            total += strengths[i];

        for (int i = 0; i < strengths.Count; i++)
            strengths[i] = strengths[i] / total;

        return result;
    }

    private static void Corner(
        CBTextureAtlasSO.CBTextureAtlasPoint result,
        Color32 color,
        float x,
        float y)
    {
        // Red and blue pick two quantized materials and green splits 255 between them, so green
        // 200 gives red's material 200 and blue's 55 before the corner weight.
        Add(result.TextureAtlasIndices, result.TextureAtlasStrengths, quantized[color.r], color.g, x, y);
        Add(result.TextureAtlasIndices, result.TextureAtlasStrengths, quantized[color.b], 255 - color.g, x, y);
    }

    private static void Add(List<int> indices, List<float> strengths, int material, float strength, float x, float y)
    {
        // A material already listed, whether from another corner or the same one, has its strength
        // added rather than getting a second entry.
        int index = indices.IndexOf(material);

        if (index >= 0)
            strengths[index] = strengths[index] + (strength * x * y);
        else
        {
            indices.Add(material);
            strengths.Add(0f + (strength * x * y));
        }
    }
}

public static class AtlasBlendFeature
{
    const string Id = "ralnotra.research.atlas-blend";

    static bool enabled;
    static uint calls;
    static long applications, samples, elapsed;
    static Action<MapSO, double, double> construct;

    public static string Install()
    {
        Type[] signature = { typeof(double), typeof(double) };
        MethodInfo method = AccessTools.DeclaredMethod(typeof(CBTextureAtlasSO), "GetPixelCBTextureAtlasPoint", signature);
        MethodInfo bilinear = AccessTools.DeclaredMethod(typeof(MapSO), "ConstructBilinearCoords", signature);
        MethodInfo rounding = AccessTools.DeclaredMethod(typeof(Mathf), "RoundToInt", new[] { typeof(float) });

        // Missing targets, or existing patches on the atlas method or RoundToInt, leave stock
        // behavior in place.
        if (method == null || bilinear == null || rounding == null || Harmony.GetPatchInfo(method) != null || Harmony.GetPatchInfo(rounding) != null)
            return "Stock atlas blending or rounding is unavailable or already patched";

        // The instance method becomes an open delegate whose first argument is the MapSO, so one
        // delegate serves every atlas.
        construct = (Action<MapSO, double, double>)Delegate.CreateDelegate(typeof(Action<MapSO, double, double>), bilinear);
        new Harmony(Id).Patch(method, prefix: new HarmonyMethod(typeof(AtlasBlendFeature), "Prefix"), postfix: new HarmonyMethod(typeof(AtlasBlendFeature), "Postfix"));
        return "Installed";
    }

    public static string Backend() => "Direct four-corner atlas blending, exact stock weights and material order";
    public static long Applications() => applications;
    public static long[] ReadCounters() => new long[] { samples, elapsed, 0, 0 };
    public static void SetEnabled(bool value) { enabled = value; }

    static bool Prefix(
        CBTextureAtlasSO __instance,
        double __0,
        double __1,
        ref int ___minX,
        ref int ___maxX,
        ref int ___minY,
        ref int ___maxY,
        ref double ___centerXD,
        ref double ___centerYD,
        ref CBTextureAtlasSO.CBTextureAtlasPoint __result,
        out long __state)
    {
        // Zero tells the postfix not to time this call. Harmony runs the postfix even when the
        // prefix skips the original, so samples cover both paths.
        __state = (++calls & 63) == 0 ? Stopwatch.GetTimestamp() : 0;

        // Subclasses and the disabled state fall through to the stock method.
        if (!enabled || __instance.GetType() != typeof(CBTextureAtlasSO))
            return true;

        // This must run before Read, because it writes the fields that the ref parameters alias,
        // so Read sees corners and center for this coordinate.
        construct(__instance, __0, __1);
        __result = AtlasBlend.Read(__instance, ___minX, ___maxX, ___minY, ___maxY, ___centerXD, ___centerYD);
        applications++;
        return false;
    }

    static void Postfix(long __state)
    {
        if (__state == 0)
            return;

        // Elapsed accumulates Stopwatch ticks, and ReadCounters reports it beside the sample
        // count.
        elapsed += Stopwatch.GetTimestamp() - __state;
        samples++;
    }
}
