/*
 * Frees the CPU-side copies of qualifying part textures by writing their raw bytes to a temporary
 * file and re-uploading each texture as non-readable. When the game's normal-map conversion later
 * needs one of them, a readable copy is rebuilt from the file. Install only checks preconditions
 * and creates the Harmony instance; SetEnabled must follow to open the archive, attach the patches
 * and archive the textures. The cold table maps each archived texture to its offset, length and
 * color space in the shared archive stream, which both archiving and restore reposition.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;
using HarmonyLib;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Profiling;

public static class PartTextureMemory
{
    private const string Owner = "stockoverengineering.part-texture-memory";
    /// <summary>
    /// Upper bound in bytes for the archive file; a texture whose raw data would push the file past
    /// it stays in memory.
    /// </summary>
    private const long Capacity = 100663296L;
    private static Harmony harmony;
    /// <summary>
    /// Keys are held weakly, so an entry goes away with its texture; membership also marks a
    /// texture as already archived, so a second pass skips it.
    /// </summary>
    private static readonly ConditionalWeakTable<Texture2D,TextureBytes> cold =
        new ConditionalWeakTable<Texture2D,TextureBytes>();
    /// <summary>
    /// One stream is shared by archiving and restore, and each sets Position before use because
    /// both move it.
    /// </summary>
    private static FileStream archive;
    private static int archived;
    private static long saved;

    private sealed class TextureBytes
    {
        internal long Offset;
        internal int Length;
        /// <summary>
        /// True when the texture's format is not sRGB, so the restored copy is created in linear
        /// color space.
        /// </summary>
        internal bool Linear;
    }

    public static string Install()
    {
        string data=Path.Combine(KSPUtil.ApplicationRootPath,"GameData");
        string overhaul=Directory.Exists(Path.Combine(data,"KerbalOverEngineering")) ?
            "KerbalOverEngineering" : "StockOverEngineering";
        string[] stock={"Squad","SquadExpansion","000_Harmony",overhaul};
        string probeFolder=Path.Combine(data,"RalnotraCompatibilityProbe");
        // Measuring mode is on only when the environment variable is non-empty and the probe
        // folder holds exactly its one DLL; only then is that folder tolerated.
        bool measuring=!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RALNOTRA_COMPATIBILITY_REPORT"))&&
            File.Exists(Path.Combine(probeFolder,"RalnotraCompatibilityProbe.dll"))&&
            !Directory.EnumerateFileSystemEntries(probeFolder).Skip(1).Any();
        // Any folder outside the allowed list, or any top-level DLL other than the named one,
        // makes the method return a status string instead of preparing the patch.
        if (Directory.EnumerateDirectories(data).Select(Path.GetFileName).Any(name =>
                !stock.Contains(name,StringComparer.OrdinalIgnoreCase)&&
                (!measuring||!string.Equals(name,"RalnotraCompatibilityProbe",StringComparison.OrdinalIgnoreCase))) ||
            Directory.EnumerateFiles(data,"*.dll").Select(Path.GetFileName).Any(name =>
                !string.Equals(name,"ModuleManager.4.2.3.dll",StringComparison.OrdinalIgnoreCase)))
            return "Stock part texture ownership is not exclusive";
        MethodInfo original=AccessTools.DeclaredMethod(typeof(GameDatabase),
            "BitmapToUnityNormalMap",new[]{typeof(Texture2D)});
        // Refuses when the target method is missing, already carries patches from any owner, or
        // the database instance is absent.
        if (original==null||Harmony.GetPatchInfo(original)!=null||
            GameDatabase.Instance==null)
            return "Normal conversion is unavailable or already patched";
        harmony=new Harmony(Owner);
        return "Installed";
    }

    public static void SetEnabled(bool enabled)
    {
        // Runs at most once: a later call finds the archive open and returns, and passing false
        // does nothing.
        if (!enabled||harmony==null||archive!=null) return;
        string path=Path.Combine(Path.GetTempPath(),"quamevik-part-tex-"+
            Guid.NewGuid().ToString("N")+".raw");
        // DeleteOnClose removes the temporary file when the stream closes, and FileShare.None
        // keeps other handles out.
        archive=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,
            65536,FileOptions.DeleteOnClose);
        MethodInfo original=AccessTools.DeclaredMethod(typeof(GameDatabase),
            "BitmapToUnityNormalMap",new[]{typeof(Texture2D)});
        Type owner=typeof(PartTextureMemory);
        // The prefix swaps in a readable copy, and the finalizer runs even when the conversion
        // throws, so it can destroy whichever texture is no longer needed.
        harmony.Patch(original,new HarmonyMethod(owner,"ReadForConversion"),
            null,null,new HarmonyMethod(owner,"FinishConversion"));
        byte[] buffer=new byte[65536];
        foreach (GameDatabase.TextureInfo entry in GameDatabase.Instance.databaseTexture)
        {
            if (!Eligible(entry)) continue;
            // An IO failure stops the loop: textures archived so far stay archived, and the rest
            // stay readable.
            try { Archive(entry.texture,buffer); }
            catch (IOException exception)
            {
                Debug.LogWarning("[QUAMEVIK PartTextureMemory] Stopped archiving: "+exception.Message);
                break;
            }
        }
        Debug.Log("[QUAMEVIK PartTextureMemory] textures="+archived+" saved_bytes="+saved);
    }

    private static bool Eligible(GameDatabase.TextureInfo entry)
    {
        // Only readable, single-mip DXT5 or ARGB32 textures that are not normal maps qualify.
        if (entry==null||entry.file==null||entry.texture==null||entry.isNormalMap||
            !entry.isReadable||!entry.texture.isReadable||entry.texture.mipmapCount!=1||
            (entry.texture.format!=TextureFormat.DXT5&&entry.texture.format!=TextureFormat.ARGB32))
            return false;
        string name=entry.name;
        // Names containing '@' are excluded, and the source file must be a .png under one of the
        // listed part folders.
        return name!=null&&name.IndexOf('@')<0&&
            (name.StartsWith("Squad/Parts/",StringComparison.Ordinal)||
             name.StartsWith("SquadExpansion/MakingHistory/Parts/",StringComparison.Ordinal)||
             name.StartsWith("SquadExpansion/Serenity/Parts/",StringComparison.Ordinal))&&
            Path.GetExtension(entry.file.fullPath).Equals(".png",StringComparison.OrdinalIgnoreCase);
    }

    private static unsafe void Archive(Texture2D texture,byte[] buffer)
    {
        if (cold.TryGetValue(texture,out _)) return;
        NativeArray<byte> raw=texture.GetRawTextureData<byte>();
        // For example, with 90,000,000 bytes already archived, a 20,000,000-byte texture exceeds
        // the remaining 10,663,296 bytes, so it is skipped and stays readable.
        if (raw.Length<=0||raw.Length>Capacity-archive.Length) return;
        long offset=archive.Length;
        archive.Position=offset;
        // The native buffer is copied to the file in buffer-sized chunks through the reused
        // managed array, so no full-size managed array is allocated.
        using (var source=new UnmanagedMemoryStream((byte*)
            NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(raw),raw.Length))
            for (int read; (read=source.Read(buffer,0,buffer.Length))>0;)
                archive.Write(buffer,0,read);
        archive.Flush();
        // The entry is recorded before Apply because the raw bytes can only be read while the
        // texture is still readable.
        cold.Add(texture,new TextureBytes{Offset=offset,Length=raw.Length,
            Linear=!GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat)});
        long before=Profiler.GetRuntimeMemorySizeLong(texture);
        // Passing true for makeNoLongerReadable uploads the texture and drops its CPU copy; if the
        // texture stays readable, its entry remains but is not counted.
        texture.Apply(false,true);
        if (texture.isReadable) return;
        ++archived;
        // The saved figure is the drop in reported runtime memory, not the number of bytes
        // archived.
        saved+=before-Profiler.GetRuntimeMemorySizeLong(texture);
    }

    private struct NormalConversion
    {
        internal Texture2D Original;
        internal Texture2D Copy;
    }

    /// <summary>
    /// __0 is the conversion method's texture argument, passed by ref so the prefix can replace it.
    /// </summary>
    private static void ReadForConversion(ref Texture2D __0,out NormalConversion __state)
    {
        __state=new NormalConversion();
        TextureBytes entry;
        // Readable or never-archived textures pass through unchanged with an empty state, which
        // makes the finalizer return early.
        if (__0==null||__0.isReadable||!cold.TryGetValue(__0,out entry)) return;
        byte[] bytes=new byte[entry.Length];
        archive.Position=entry.Offset;
        // A read may return fewer bytes than asked for, so the loop continues until the length is
        // filled; a zero read means the file ended early.
        for (int offset=0; offset<bytes.Length;)
        {
            int read=archive.Read(bytes,offset,bytes.Length-offset);
            if (read==0) throw new EndOfStreamException("Incomplete QUAMEVIK texture archive");
            offset+=read;
        }
        // The copy has the same size and format and no mipmaps, matching the single-mip rule
        // applied at archiving time.
        var readable=new Texture2D(__0.width,__0.height,__0.format,false,entry.Linear);
        // If loading fails, the new texture is destroyed before the exception is rethrown, so it
        // is not left behind.
        try { readable.LoadRawTextureData(bytes); }
        catch { UnityEngine.Object.Destroy(readable); throw; }
        __state.Original=__0;
        __state.Copy=readable;
        __0=readable;
    }

    private static void FinishConversion(NormalConversion __state,Exception __exception)
    {
        if (__state.Copy==null) return;
        // On success the archived original is destroyed in favor of the copy the conversion
        // received; on failure the copy is discarded.
        if (__exception==null) UnityEngine.Object.Destroy(__state.Original);
        else UnityEngine.Object.Destroy(__state.Copy);
    }
}
