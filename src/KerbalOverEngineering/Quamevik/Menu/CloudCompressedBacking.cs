/*
 * Checks that an uncompressed-format-free, non-streaming block-compressed texture's texel bytes
 * are identical to the payload of a DDS file on disk, then keeps that file open so the texture can
 * later be rebuilt from it. TryOpen checks the header fields, then compares the whole payload
 * byte-for-byte against the live texture and hands the stream to a new backing only if every check
 * passes. Restore re-reads the payload into a fresh texture with the original's sampler settings.
 * Dispose closes the held stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Quamevik.Menu;

/// <summary>
/// Whole immutable DDS payload plus its already-open handle. Restoring copies the file's
/// payload straight into a freshly-created Unity texture, and we never write to the
/// already-open handle afterward.
/// </summary>
internal sealed class CloudCompressedBacking : IDisposable {
    private readonly FileStream file;
    /// <summary>
    /// Payload length in bytes: the file length minus the 128-byte header.
    /// </summary>
    private readonly int bytes;

    /// <summary>
    /// memcmp returns 0 only when all count bytes at both addresses are equal.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "memcmp",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int Compare(IntPtr first, IntPtr second, UIntPtr count);

    private CloudCompressedBacking(FileStream file, int bytes) {
        this.file = file;
        this.bytes = bytes;
    }

    internal int Bytes => bytes;

    internal static CloudCompressedBacking TryOpen(string path, Texture2D texture) {
        uint expectedFourCc = texture.format switch {
            TextureFormat.DXT5 => 0x35545844u,
            TextureFormat.BC4 => 0x55344342u,
            TextureFormat.BC5 => 0x55354342u,
            _ => 0u,
        };
        // Only the three listed formats map to a nonzero code; any other format, or a texture with
        // streaming mipmaps, gets no backing.
        if (expectedFourCc == 0u || texture.streamingMipmaps) {
            return null;
        }

        FileStream source = new(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Stays false on every early return and on any exception, so the finally block closes the
        // stream unless the backing now owns it.
        bool ownershipTaken = false;
        try {
            // A 1,048,704-byte file gives 1,048,576 payload bytes; a length beyond int range
            // throws OverflowException.
            int payloadLength = checked((int)source.Length - 128);
            byte[] header;
            using (BinaryReader reader = new(source, Encoding.UTF8, leaveOpen: true)) {
                header = reader.ReadBytes(128);

                // A file shorter than 128 bytes yields a short header and is rejected here. The
                // header's mip count is clamped to at least 1, so a stored 0 matches a
                // single-level texture.
                if (header.Length != 128 ||
                    BitConverter.ToUInt32(header, 0) != 0x20534444u ||
                    BitConverter.ToUInt32(header, 4) != 124u ||
                    BitConverter.ToInt32(header, 12) != texture.height ||
                    BitConverter.ToInt32(header, 16) != texture.width ||
                    Math.Max(1, BitConverter.ToInt32(header, 28)) !=
                        texture.mipmapCount ||
                    BitConverter.ToUInt32(header, 84) != expectedFourCc) {
                    return null;
                }
            }

            CloudCompressedBacking candidate = new(source, payloadLength);
            if (!candidate.PayloadMatches(texture)) {
                return null;
            }

            ownershipTaken = true;
            return candidate;
        } finally {
            if (!ownershipTaken) {
                source.Dispose();
            }
        }
    }

    private unsafe bool PayloadMatches(Texture2D texture) {
        NativeArray<byte> current = texture.GetRawTextureData<byte>();
        // The raw texture data must exist and be exactly the payload length before any bytes are
        // compared.
        if (!current.IsCreated || current.Length != bytes) {
            return false;
        }

        using CloudDdsMappedStream mapped = new(this.file);
        // Skips the header so the comparison covers only texel bytes.
        mapped.Position = 128;
        IntPtr payload = mapped.Take(bytes, out int read);
        // A short read counts as a mismatch instead of comparing past the data returned.
        if (read != bytes) {
            return false;
        }

        return Compare(
            (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(current),
            payload,
            (UIntPtr)(uint)read) == 0;
    }

    internal Texture2D Restore(Texture2D texture) {
        // A mip chain flag is requested only when the original has more than one level, so the
        // level layout matches the payload.
        TextureCreationFlags creationFlags = texture.mipmapCount > 1
            ? TextureCreationFlags.MipChain
            : TextureCreationFlags.None;

        Texture2D restored = new(
            texture.width,
            texture.height,
            texture.graphicsFormat,
            texture.mipmapCount,
            creationFlags);
        try {
            restored.name = texture.name;
            restored.hideFlags = texture.hideFlags;
            restored.anisoLevel = texture.anisoLevel;
            restored.filterMode = texture.filterMode;
            restored.wrapModeU = texture.wrapModeU;
            restored.wrapModeV = texture.wrapModeV;
            restored.wrapModeW = texture.wrapModeW;
            restored.mipMapBias = texture.mipMapBias;

            using (CloudDdsMappedStream source = new(this.file)) {
                source.Position = 128;
                IntPtr payload = source.Take(bytes, out int read);
                // The payload length was checked when the backing was created, so a short read
                // here means the file no longer matches.
                if (read != bytes) {
                    throw new InvalidDataException(
                        "Cloud DDS payload changed while resident.");
                }

                // Copy the immutable texel bytes directly into Unity's native texture.
                restored.LoadRawTextureData(payload, read);
                // Keeps the texture readable; the check below relies on isReadable staying true.
                restored.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }

            // Rejects the new texture if Unity altered its format, size or mip count, since the
            // copied bytes would then be laid out wrongly.
            if (!restored.isReadable ||
                restored.graphicsFormat != texture.graphicsFormat ||
                restored.mipmapCount != texture.mipmapCount ||
                restored.width != texture.width ||
                restored.height != texture.height) {
                throw new InvalidOperationException(
                    "Unity changed the restored cloud texture's shape.");
            }

            return restored;
        } catch {
            // Frees the half-built texture on any failure before rethrowing, so only a successful
            // call hands the caller a texture.
            UnityEngine.Object.Destroy(restored);
            throw;
        }
    }

    public void Dispose() {
        this.file.Dispose();
    }
}
