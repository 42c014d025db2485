/*
 * Answers a fixed set of string keys: the listed switches return "1", the eviction index key
 * returns stock-textures.tsv inside Directory, the distant mips key returns
 * QuamevikParallaxRelease.DistantProfileDirectory, the Jool RGBA key returns JoolRgba, and any
 * other key returns null.
 */
using System.IO;

internal static class ParallaxSettings
{
    /// <summary>
    /// Directory and JoolRgba are assigned from outside; Path.Combine throws on a null Directory,
    /// so it must be set before the index key is requested.
    /// </summary>
    internal static string Directory;
    internal static string JoolRgba;

    internal static string Get(string key)
    {
        switch (key)
        {
            case "QUAMEVIK_PARALLAX_SCATTER_RESIDENCY":
            case "QUAMEVIK_PARALLAX_SHARED_SCATTER_MESHES":
            case "QUAMEVIK_PARALLAX_SCATTER_SHADER_PREWARM":
            case "QUAMEVIK_PARALLAX_SCATTER_BIOME_PREWARM":
            case "QUAMEVIK_PARALLAX_UV_POOL_LIMIT":
            case "QUAMEVIK_PARALLAX_DOWNGRADE_DISTANT":
            case "QUAMEVIK_PARALLAX_ACTIVE_DISTANT":
            case "QUAMEVIK_KOPERNICUS_PQS_PREWARM":
            case "QUAMEVIK_STOCK_JOOL_MATERIAL_SLOTS":
            case "QUAMEVIK_STOCK_SCALED_NATIVE_PROBE":
            case "QUAMEVIK_STOCK_SCENERY_EVICTION":
            case "QUAMEVIK_STOCK_FACILITY_EVICTION":
            case "QUAMEVIK_STOCK_FACILITY_MASKS":
            case "QUAMEVIK_STOCK_LANDMARK_EVICTION":
            case "QUAMEVIK_STOCK_FALLBACK_ATLAS_EVICTION":
            case "QUAMEVIK_STOCK_TERRAIN_EVICTION":
            case "QUAMEVIK_STOCK_FACILITY_EFFECTS":
            case "QUAMEVIK_STOCK_SLICED_SCENERY":
            case "QUAMEVIK_STOCK_WATER_EFFECTS":
            case "QUAMEVIK_STOCK_PQS_FAR_BUILD":
            case "QUAMEVIK_STOCK_PART_TEXTURE_EVICTION":
            case "QUAMEVIK_STOCK_PART_VARIANT_EVICTION":
                return "1";
            case "QUAMEVIK_STOCK_SCALED_EVICTION_INDEX":
                return Path.Combine(Directory, "stock-textures.tsv");
            case "QUAMEVIK_PARALLAX_DISTANT_MIPS":
                return QuamevikParallaxRelease.DistantProfileDirectory;
            case "QUAMEVIK_STOCK_JOOL_RGBA":
                return JoolRgba;
        }
        return null;
    }
}
