/*
 * Replaces generation of the stock galaxy skybox with a prebuilt compressed cubemap file.
 * PrepareStockPack builds or validates a cached pack by copying six face ranges from a game asset
 * file at offsets given in a manifest, checking SHA-256 hashes per face and for the whole file.
 * TryUse, called from the skybox prefix, confirms the skybox shows the six stock faces, then
 * either reuses the cube it uploaded earlier or uploads the pack to the GPU and assigns it to
 * SkyboxControl.cubeMap. PreparedPack, ownedCube and ownedPack carry this across scenes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using KSPTextureLoader;
using Parallax.Scaled_System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

internal static class StockGalaxyCubemap
{
    private const int Width = 4096;
    private const int MipCount = 13;
    /// <summary>
    /// Bytes per face in the pack; CubeBytes is six times this, the required pack length.
    /// </summary>
    private const int FaceStride = 22369648;
    private const int CubeBytes = 134217888;
    /// <summary>
    /// When set, this path overrides PreparedPack.
    /// </summary>
    private static readonly string ExperimentalPack = Environment.GetEnvironmentVariable("QUAMEVIK_PARALLAX_STOCK_CUBEMAP");
    /// <summary>
    /// Resolved by reflection; tells asset-backed textures from runtime ones, and TryUse does
    /// nothing when it is null.
    /// </summary>
    private static readonly MethodInfo Persistent = AccessTools.DeclaredMethod(typeof(UnityEngine.Object), "IsPersistent");
    /// <summary>
    /// Renderer names for the six faces; the index is both the bit in IdentifyStockFaces' mask and
    /// the index of the expected texture name.
    /// </summary>
    private static readonly string[] FaceObjects = {"XP", "XN", "YP", "YN", "ZP", "ZN"};
    private static readonly string[] FaceTextures =
    {
        "GalaxyTex_PositiveX", "GalaxyTex_NegativeX", "GalaxyTex_NegativeY",
        "GalaxyTex_PositiveY", "GalaxyTex_PositiveZ", "GalaxyTex_NegativeZ"
    };
    internal static string PreparedPack;
    /// <summary>
    /// Identifies the cube this class uploaded so a later scene can recognise it still assigned in
    /// SkyboxControl.cubeMap.
    /// </summary>
    private static WeakReference ownedCube;
    private static string ownedPack;

    /// <summary>
    /// Returns true when the caller should skip the original extraction. It applies only in the
    /// main menu, flight and tracking station; outside the main menu an already generated skybox
    /// returns true without work. Every failure returns false so the original route runs.
    /// </summary>
    internal static bool TryUse(GameObject skybox)
    {
        String pack = ExperimentalPack ?? PreparedPack;
        bool main = HighLogic.LoadedScene == GameScenes.MAINMENU;
        if (String.IsNullOrEmpty(pack) || skybox == null || Persistent == null || (!main && !HighLogic.LoadedSceneIsFlight && HighLogic.LoadedScene != GameScenes.TRACKSTATION))
            return false;
        if (!main && SkyboxControl.alreadyGenerated)
            return true;

        UnityEngine.Cubemap owned = null;
        try
        {
            GraphicsFormat stockFormat = IdentifyStockFaces(skybox);
            if (stockFormat == GraphicsFormat.None)
                return false;
            UnityEngine.Cubemap reusable = SkyboxControl.cubeMap;
            // Reused only when it is the same object, loaded from the same pack path (ignoring
            // case) and in the stock format.
            if (reusable != null &&
                ownedCube != null && object.ReferenceEquals(ownedCube.Target, reusable) &&
                String.Equals(ownedPack, pack, StringComparison.OrdinalIgnoreCase) &&
                reusable.graphicsFormat == stockFormat)
            {
                if (main)
                    Resources.UnloadUnusedAssets();
                else
                    SkyboxControl.alreadyGenerated = true;
                Debug.Log("[QUAMEVIK Parallax] Stock skybox reused in " + HighLogic.LoadedScene + "; texture=" + reusable.GetInstanceID());
                return true;
            }
            // A size mismatch means an absent or partial pack; the original route runs.
            if (!File.Exists(pack) || new FileInfo(pack).Length != CubeBytes)
            {
                Debug.LogWarning("[QUAMEVIK Parallax] Stock cubemap payload missing or incomplete");
                return false;
            }

            if (main)
                Resources.UnloadUnusedAssets();
            var config = new CubemapConfig
            {
                Size = Width,
                MipCount = MipCount,
                Format = ExtendedTextureFormat.BC7,
                Linear = !GraphicsFormatUtility.IsSRGBFormat(stockFormat),
                Readable = false,
            };
            owned = TextureLoader.LoadOwnedCubemap(config, pack, 0L, CubeBytes).GetTexture();
            // A mismatched upload throws into the catch, which destroys the partial cube and falls
            // back.
            if (owned == null || owned.width != Width || owned.mipmapCount != MipCount ||
                owned.graphicsFormat != stockFormat || owned.isReadable)
                throw new InvalidDataException("Stock skybox cube format changed during GPU upload");
            UnityEngine.Object.DontDestroyOnLoad(owned);
            SkyboxControl.cubeMap = owned;
            ownedCube = new WeakReference(owned);
            ownedPack = pack;
            if (!main)
                SkyboxControl.alreadyGenerated = true;
            Debug.Log("[QUAMEVIK Parallax] Stock skybox uploaded in " + HighLogic.LoadedScene + " with texture limit " + QualitySettings.masterTextureLimit + "; texture=" + owned.GetInstanceID());
            return true;
        }
        catch (Exception error)
        {
            UnityEngine.Object.Destroy(owned);
            Debug.LogWarning("[QUAMEVIK Parallax] Stock cubemap uses original route: " + error.GetBaseException().Message);
            return false;
        }
    }

    internal static String PrepareStockPack(String data, String directory, String manifest)
    {
        string temporary = null;
        try
        {
            String[] lines = File.ReadAllLines(manifest);
            if (lines.Length != FaceObjects.Length + 1)
                throw new InvalidDataException("Unexpected stock galaxy index length");
            String cache = Path.Combine(directory, "Cache");
            Directory.CreateDirectory(cache);
            String cube = Path.Combine(cache, "stock-galaxy-4096.bc7");
            using (var sha = SHA256.Create())
            {
                if (File.Exists(cube) && new FileInfo(cube).Length == CubeBytes)
                using (FileStream stream = File.OpenRead(cube))
                    if (Matches(sha.ComputeHash(stream), lines[0]))
                        return cube;
            }

            temporary = cube + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var buffer = new Byte[1024 * 1024];
            using (FileStream source = File.OpenRead(Path.Combine(data, "sharedassets2.assets.resS")))
            using (FileStream output = File.Open(temporary, FileMode.CreateNew))
            {
                for (var face = 0; face < FaceObjects.Length; face++)
                {
                    String[] parts = lines[face + 1].Split('\t');
                    // The offset must leave a full FaceStride bytes before the end of the source.
                    if (parts.Length != 2 || !Int64.TryParse(parts[0], out long offset) ||
                        offset < 0 || offset > source.Length - FaceStride)
                        throw new InvalidDataException("Invalid stock galaxy face range");
                    source.Position = offset;
                    using (var sha = SHA256.Create())
                    {
                        int remaining = FaceStride;
                        while (remaining > 0)
                        {
                            int count = source.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                            // A zero-byte read before the face is complete means the source is
                            // truncated.
                            if (count == 0)
                                throw new EndOfStreamException(source.Name);
                            sha.TransformBlock(buffer, 0, count, buffer, 0);
                            output.Write(buffer, 0, count);
                            remaining -= count;
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        if (!Matches(sha.Hash, parts[1]))
                            throw new InvalidDataException("Stock galaxy face data differs");
                    }
                }
            }
            // Each face matched its own hash; the whole-file hash confirms they were written in
            // the expected order.
            using (var sha = SHA256.Create())
            using (FileStream result = File.OpenRead(temporary))
                if (!Matches(sha.ComputeHash(result), lines[0]))
                    throw new InvalidDataException("Stock galaxy face ordering differs");
            // Replace when a stale cache exists, since Move fails on an existing target.
            if (File.Exists(cube))
                File.Replace(temporary, cube, null);
            else
                File.Move(temporary, cube);
            return cube;
        }
        catch (Exception error)
        {
            if (error is IOException || error is UnauthorizedAccessException || error is InvalidDataException)
            {
                Debug.LogWarning("[QUAMEVIK Parallax] Stock skybox cache unavailable: " + error.Message);
                return null;
            }
            throw;
        }
        finally
        {
            if (temporary != null && File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// The hash is compared as hex with dashes removed, ignoring case.
    /// </summary>
    private static bool Matches(byte[] hash, string expected)
    {
        return String.Equals(BitConverter.ToString(hash).Replace("-", ""), expected,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a bitmask of the six faces. Each must appear once, be an asset texture with the
    /// expected name, 4096 square, 13 mips, BC7, and share one graphics format; any mismatch logs
    /// and returns None. Renderers with other names are ignored, and 63 means bits 0 to 5 are all
    /// set.
    /// </summary>
    private static GraphicsFormat IdentifyStockFaces(GameObject skybox)
    {
        int found = 0;
        GraphicsFormat format = GraphicsFormat.None;
        foreach (Renderer renderer in skybox.GetComponentsInChildren<Renderer>(true))
        {
            int face = Array.IndexOf(FaceObjects, renderer.name);
            if (face < 0)
                continue;
            Material material = renderer.sharedMaterial;
            var texture = material == null ? null : material.mainTexture as UnityEngine.Texture2D;
            int bit = 1 << face;
            bool stock = texture != null && (bool)Persistent.Invoke(null, new object[] {texture});
            if ((found & bit) != 0 || !stock ||
                texture.name != FaceTextures[face] || texture.width != Width || texture.height != Width ||
                texture.mipmapCount != MipCount || texture.format != TextureFormat.BC7 ||
                (found != 0 && texture.graphicsFormat != format))
            {
                Debug.Log("[QUAMEVIK Parallax] Stock cubemap face " + renderer.name + " unresolved: " +
                    (texture == null ? "missing" : texture.name + " " + texture.width + "x" + texture.height +
                    " mips=" + texture.mipmapCount + " format=" + texture.graphicsFormat + " stock=" + stock));
                return GraphicsFormat.None;
            }
            format = texture.graphicsFormat;
            found |= bit;
        }
        return found == 63 ? format : GraphicsFormat.None;
    }
}
