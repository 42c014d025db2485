/*
 * At main menu load, this component scans the game's loaded textures for ones with the same width,
 * height, format and mip count. For each later match it starts a coroutine that asks a native
 * helper to compare it on the GPU with the first such texture and, on success, points the later
 * Texture2D at the earlier one's native texture. Requests that were applied are kept in a list and
 * released in OnDestroy; every other request is released when its coroutine ends. The component
 * removes itself unless it runs as a Windows player on Direct3D 11 and the helper loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class IdenticalDatabaseTextures : MonoBehaviour
{
    const string Log = "[RALNOTRA Texture Shares] ";
    /// <summary>
    /// Requests stored here are skipped by Compare's finally block and stay alive until OnDestroy
    /// releases them.
    /// </summary>
    readonly List<Shared> shared = new List<Shared>();
    sealed class Shared
    {
        internal Texture2D Texture;
        internal IntPtr Request;
    }
    PlanetRingMemory.NativeTiles native;
    bool trace;

    void Awake()
    {
        // The same platform and device checks as CloudTileMemory; otherwise the component removes
        // itself.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11 ||
            Application.platform != RuntimePlatform.WindowsPlayer)
        {
            Destroy(this);
            return;
        }
        try
        {
            native = new PlanetRingMemory.NativeTiles(Path.Combine(KSPUtil.ApplicationRootPath, "GameData",
                "KerbalOverEngineering", "PluginData", "RingTiles", "RALNOTRA.SharedTextureTiles.dll.bin"));
        }
        catch (Exception error)
        {
            Debug.LogWarning(Log + error.Message);
            Destroy(this);
            return;
        }
        // Trace logging is on only when the variable is exactly "1".
        trace = Environment.GetEnvironmentVariable("RALNOTRA_MEASURE_TEXTURE_SHARES") == "1";
        // Each texture is compared with the first earlier one of the same size, format and mip count.
        var earlier = new List<Texture2D>();
        foreach (GameDatabase.TextureInfo info in GameDatabase.Instance.databaseTexture)
        {
            Texture2D texture = info.texture;
            if (texture == null) continue;
            // For example, a 512x512 texture with 10 mips is compared only with the first earlier
            // 512x512 texture of the same format and 10 mips. A texture with no match becomes a
            // candidate for later ones.
            Texture2D canonical = earlier.Find(candidate => candidate.width == texture.width &&
                candidate.height == texture.height && candidate.format == texture.format &&
                candidate.mipmapCount == texture.mipmapCount);
            // Each match gets its own coroutine, so comparisons proceed in parallel over later
            // frames.
            if (canonical != null) StartCoroutine(Compare(texture, canonical));
            else earlier.Add(texture);
        }
    }

    void OnDestroy()
    {
        foreach (Shared block in shared) native.Release(block.Request);
        shared.Clear();
    }

    IEnumerator Compare(Texture2D current, Texture2D canonical)
    {
        if (current == canonical)
            yield break;
        IntPtr target = current.GetNativeTexturePtr();
        IntPtr source = canonical.GetNativeTexturePtr();
        // A zero handle means no request exists, so there is nothing to release.
        IntPtr request = native.Alias(target, source);
        if (request == IntPtr.Zero)
            yield break;
        bool resolvedTarget = false;
        try
        {
            native.Submit(request, 0);
            // Polling stops after 8 seconds of real time or when either texture is destroyed. The
            // finally block then releases the request.
            var deadline = Time.realtimeSinceStartup + 8f;
            while (current != null && canonical != null
                   && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForEndOfFrame();
                int status = native.Status(request, out int width, out int height,
                                           out int format, out IntPtr nativeTarget);
                // On a negative status the coroutine ends and the finally block releases the
                // request.
                if (status < 0)
                    yield break;
                if (status == 1 || status == 6)
                    native.Submit(request, 1);
                // Past this point the status is 2. The alias is used only if current still has its
                // starting pointer and the helper reports the source as the new target.
                if (status != 2) continue;
                if (current == null ||
                    current.GetNativeTexturePtr() != target
                    || nativeTarget != source)
                    yield break;
                // The extra reference keeps the original texture alive during the swap. It is
                // restored if current does not end up on nativeTarget or is readable.
                Marshal.AddRef(target);
                try
                {
                    current.UpdateExternalTexture(
                        nativeTarget);
                    resolvedTarget =
                        current.GetNativeTexturePtr()
                        == nativeTarget && !current.isReadable;
                    if (!resolvedTarget)
                        current.UpdateExternalTexture(target);
                }
                finally
                {
                    Marshal.Release(target);
                }
                if (!resolvedTarget)
                    yield break;
                // Because resolvedTarget is now true, the finally block leaves this request for
                // OnDestroy to release.
                shared.Add(new Shared {
                    Texture = current, Request = request });
                if (trace)
                    Debug.Log(Log + current.name + " uses "
                              + canonical.name + " after GPU equality check.");
                yield break;
            }
        }
        finally
        {
            if (!resolvedTarget) native.Release(request);
        }
    }
}
