using HarmonyLib;
using Microsoft.Win32.SafeHandles;
using Quamevik.Menu;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection.Emit;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace KerbalOverEngineering
{
    /// <summary>
    /// Runs once when the main menu first loads. The Harmony patch is static, so it outlives this
    /// component.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, once: true)]
    internal sealed class ScattererMappedAtlasUpload : MonoBehaviour
    {
        /// <summary>
        /// Read once, when the type is first used. Changing the environment variable later has no
        /// effect.
        /// </summary>
        private static readonly bool VerifyPayload =
            Environment.GetEnvironmentVariable("RALNOTRA_VERIFY_SCATTERER_MAPPED_ATLAS") == "1";
        private static readonly System.Reflection.MethodInfo ReadAllBytes =
            AccessTools.Method(typeof(File), nameof(File.ReadAllBytes), new[] { typeof(string) });
        private static readonly System.Reflection.MethodInfo LoadBytes =
            AccessTools.Method(typeof(Texture2D), nameof(Texture2D.LoadRawTextureData), new[] { typeof(byte[]) });
        private void Awake()
        {
            // Windows only, because the mapped stream calls kernel32 directly.
            if (Quamevik.Menu.StartupOptions.Enabled("loading")
                && SystemInfo.operatingSystemFamily == OperatingSystemFamily.Windows)
            {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(item =>
                    string.Equals(item.GetName().Name, "Scatterer", StringComparison.OrdinalIgnoreCase));
                var type = assembly?.GetType("Scatterer.SkyNode", false);
                var method = type is null ? null : AccessTools.DeclaredMethod(type,
                    "LoadPrecomputedAtmo", new[] { typeof(string) });
                if (method?.ReturnType == typeof(void))
                {
                    var harmony = new Harmony("ralnotra.scatterer.mapped-atlas");
                    try
                    {
                        harmony.Patch(method, transpiler: new HarmonyMethod(AccessTools.Method(
                            typeof(ScattererMappedAtlasUpload), nameof(RewriteUpload))));
                        Debug.Log("[RALNOTRA Scatterer Atlas] Mapped texture upload installed.");
                    }
                    catch (Exception error)
                    {
                        // Undoes anything already applied under this id, so a failed rewrite
                        // leaves Scatterer's method unchanged.
                        harmony.UnpatchAll(harmony.Id);
                        Debug.LogWarning("[RALNOTRA Scatterer Atlas] Mapped upload unavailable: " + error.Message);
                    }
                }
            }
            // Runs whether or not the patch was installed. The component only exists to install
            // it.
            Destroy(this);
        }

        private static IEnumerable<CodeInstruction> RewriteUpload(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // Single throws on zero or several matches. The patch then fails and Awake rolls it
            // back.
            var start = Enumerable.Range(0, code.Count - 1).Single(index =>
                code[index].Calls(ReadAllBytes) && code[index + 1].Calls(LoadBytes));
            // A jump straight to the second call would arrive with a byte array on the stack
            // instead of the path, so that shape is refused.
            if (code[start + 1].labels.Count != 0 || code[start + 1].blocks.Count != 0)
            {
                throw new InvalidOperationException("Scatterer's texture upload has an independent entry point.");
            }
            // With ReadAllBytes removed, the texture and path stay on the stack and become
            // LoadAtlas's two arguments.
            code[start].opcode = OpCodes.Nop;
            code[start].operand = null;
            code[start + 1].opcode = OpCodes.Call;
            code[start + 1].operand = AccessTools.Method(typeof(ScattererMappedAtlasUpload), nameof(LoadAtlas));
            return code;
        }

        private static unsafe void LoadAtlas(Texture2D texture, string path)
        {
            // The payload pointer is only valid while the stream is open, so the upload and the
            // check both happen inside this block.
            using (var stream = OpenAtlas(texture, path, out var bytes))
            {
                if (stream != null)
                {
                    var payload = stream.Take(bytes, out var available);
                    // A short read falls back to the full file read instead of uploading a partial
                    // atlas.
                    if (available == bytes)
                    {
                        texture.LoadRawTextureData(payload, bytes);
                        if (VerifyPayload)
                        {
                            var actual = texture.GetRawTextureData<byte>();
                            if (!actual.IsCreated || actual.Length != bytes
                                || UnsafeUtility.MemCmp(NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(actual),
                                    payload.ToPointer(), bytes) != 0)
                            {
                                throw new InvalidDataException("Scatterer atlas bytes differ from file: " + path);
                            }
                            Debug.Log("[RALNOTRA Scatterer Atlas] Verified " + bytes + " bytes for "
                                + Path.GetFileName(path));
                        }
                        return;
                    }
                }
            }
            // Reached when the format, size or mapping doesn't fit. The mapping is already
            // released here.
            texture.LoadRawTextureData(File.ReadAllBytes(path));
        }

        private static CloudDdsMappedStream OpenAtlas(Texture2D texture, string path, out int bytes)
        {
            bytes = 0;
            if (texture == null || texture.format != TextureFormat.RGBAHalf
                || texture.mipmapCount != 1)
            {
                return null;
            }
            // RGBAHalf is four 16-bit channels, so 256x128 gives 256*128*8 = 262,144 bytes. The
            // long arithmetic avoids int overflow.
            var length = (long)texture.width * texture.height * sizeof(ushort) * 4;
            // LoadRawTextureData takes an int size.
            if (length <= 0 || length > int.MaxValue) return null;
            try
            {
                var mapped = new CloudDdsMappedStream(path);
                // The file must be exactly the raw texel data. Any header or extra bytes means the
                // normal read is used.
                if (mapped.Length == length)
                {
                    bytes = (int)length;
                    return mapped;
                }
                mapped.Dispose();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (NotSupportedException) { }
            return null;
        }
    }
}

// The same class stands in 062 (Quamevik.Menu/AutoMenuPatchFixes.cs), whose copy the build uses.
#if SCATTERER_OWN_MAPPED_STREAM
namespace Quamevik.Menu
{
    internal sealed unsafe class CloudDdsMappedStream : UnmanagedMemoryStream
    {
        private const uint PageReadOnly = 0x02;
        private const uint FileMapRead = 0x0004;

        internal CloudDdsMappedStream(string path)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Map(file);
        }

        internal CloudDdsMappedStream(FileStream file)
        {
            Map(file);
        }

        private void Map(FileStream file)
        {
            var length = file.Length;
            // A size of zero maps the whole file. The mapping handle may be closed once the view
            // exists, because the view keeps it alive.
            using var mapping = CreateFileMapping(file.SafeFileHandle, IntPtr.Zero, PageReadOnly,
                0, 0, IntPtr.Zero);
            if (mapping.IsInvalid) throw MapError();
            view = MapViewOfFile(mapping, FileMapRead, 0, 0, UIntPtr.Zero);
            try
            {
                if (view.IsInvalid) throw MapError();
                var pointer = (byte*)view.DangerousGetHandle().ToPointer();
                Initialize(pointer, length, length, FileAccess.Read);
            }
            catch
            {
                // Releases a view that was mapped before the failure, then rethrows.
                Dispose();
                throw;
            }
        }

        private MappedView view;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW", SetLastError = true)]
        private static extern MappingHandle CreateFileMapping(SafeFileHandle file, IntPtr security,
            uint protection, uint sizeHigh, uint sizeLow, IntPtr name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern MappedView MapViewOfFile(MappingHandle mapping, uint access,
            uint offsetHigh, uint offsetLow, UIntPtr size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern bool UnmapViewOfFile(IntPtr address);

        /// <summary>
        /// Returns a pointer at the current position and advances past at most the remaining bytes.
        /// Callers must compare available with count.
        /// </summary>
        internal IntPtr Take(int count, out int available)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            var source = PositionPointer;
            available = (int)Math.Min(count, Math.Max(0L, Length - Position));
            Position += available;
            return (IntPtr)source;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The null check makes a repeated Dispose a no-op.
            if (view == null) return;
            view.Dispose();
            view = null;
        }

        private sealed class MappingHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            private MappingHandle() : base(true) { }

            protected override bool ReleaseHandle()
            {
                return CloseHandle(handle);
            }
        }

        private sealed class MappedView : SafeHandleZeroOrMinusOneIsInvalid
        {
            private MappedView() : base(true) { }

            protected override bool ReleaseHandle()
            {
                return UnmapViewOfFile(handle);
            }
        }

        private static IOException MapError()
        {
            return new IOException("Could not map DDS file",
                new Win32Exception(Marshal.GetLastWin32Error()));
        }
    }
}
#endif
