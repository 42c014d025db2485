/*
 * Re-creates the GPU backing of large stock TextMeshPro SDF font atlases while keeping their pixel
 * bytes and sampler settings as they were. Apply scans every loaded font asset and keeps only
 * single-mip Alpha8 atlases of at least 2048 on each side that are readable and used as their
 * material's main texture. For each one it copies the bytes aside, resizes the texture to its own
 * size, reloads and uploads the copy, then restores filtering and wrap state. It checks the result
 * byte for byte and counts an atlas as rehomed only when its native pointer changed.
 */
using System;

using System.Collections.Generic;

using TMPro;

using Unity.Collections;

using Unity.Collections.LowLevel.Unsafe;

using UnityEngine;



// Rehomes resident stock TMP atlases without changing cached bytes or filtering.

internal static class StockFontTextureRehome {

    internal static unsafe void Apply() {

        // Several fonts can share one atlas, so Add returning false skips an atlas that was
        // already processed.
        var handledAtlasIds = new HashSet<int>();

        var checkedCount = 0;

        var rehomedCount = 0;

        long replacementBytes = 0;

        foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) {

            if (font == null || font.fontAssetType != TMP_FontAsset.FontAssetTypes.SDF) continue;

            var atlas = font.atlas;

            if (atlas == null || !atlas.isReadable || atlas.width < 2048 || atlas.height < 2048 ||

                atlas.format != TextureFormat.Alpha8 || atlas.mipmapCount != 1 ||

                font.material == null || font.material.mainTexture != atlas ||

                !handledAtlasIds.Add(atlas.GetInstanceID())) {

                continue;

            }

            var raw = atlas.GetRawTextureData<byte>();

            // Alpha8 uses one byte per pixel, so a 2048x2048 atlas must hold exactly 4,194,304
            // bytes; any other length means an unexpected layout, and the atlas is skipped.
            if (raw.Length != atlas.width * atlas.height) continue;

            checkedCount++;

            int width = atlas.width, height = atlas.height;

            var oldNative = atlas.GetNativeTexturePtr();

            var filterMode = atlas.filterMode;

            var wrapModeU = atlas.wrapModeU;

            var wrapModeV = atlas.wrapModeV;

            var wrapModeW = atlas.wrapModeW;

            var anisoLevel = atlas.anisoLevel;

            float mipBias = atlas.mipMapBias;

            // raw is a view into the texture's own data, which Resize replaces, so the bytes are
            // copied into a separately owned buffer first.
            var saved = new NativeArray<byte>(raw.Length, Allocator.Persistent);

            try {

                NativeArray<byte>.Copy(raw, saved);

                // A continue here still runs the finally block, so the buffer is freed.
                if (!atlas.Resize(width, height, TextureFormat.Alpha8, false)) continue;

                atlas.LoadRawTextureData(

                    (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(saved), saved.Length);

                atlas.filterMode = filterMode;

                atlas.wrapModeU = wrapModeU;

                atlas.wrapModeV = wrapModeV;

                atlas.wrapModeW = wrapModeW;

                atlas.anisoLevel = anisoLevel;

                atlas.mipMapBias = mipBias;

                // Mipmaps are not rebuilt, and the texture stays readable so its bytes can be read
                // back just below.
                atlas.Apply(false, false);

                var replayed = atlas.GetRawTextureData<byte>();

                // A mismatch throws out of Apply and ends the scan for any atlases not yet
                // reached; the finally block still frees the buffer.
                if (replayed.Length != saved.Length ||

                    UnsafeUtility.MemCmp(NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(saved),

                        NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(replayed), saved.Length) != 0)

                    throw new InvalidOperationException("Font atlas bytes changed for " + atlas.name);

                if (atlas.GetNativeTexturePtr() != oldNative) { rehomedCount++; replacementBytes += saved.Length; }

            } finally {

                saved.Dispose();

            }

        }

        Debug.Log("[QUAMEVIK FontStorage] checked=" + checkedCount + " replaced_backing=" + rehomedCount +

            " byte_exact_input=" + replacementBytes);

    }

}
