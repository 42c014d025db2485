/*
 * Replaces the raw byte arrays of large loaded MapSO maps with compact packed forms and sends the
 * stock pixel readers to them. Install patches the stock getters with a transpiler that turns each
 * array element read, or length read, into a call to Read, ReadCached, ReadColor32 or Length. It
 * patches the writers with a prefix that expands the packed data back into the array first. Each
 * supported map is packed and bound in a weak table, with its _data field set to null, or to a
 * shared marker for the single atlas. It is then checked by comparing getter results at 128
 * positions before and after binding. PackedMapStorage chooses between a grey pack, a biome
 * palette and a tiled atlas, and BiomePalette stores up to 255 colours as 1-, 2-, 4- or 8-bit
 * indices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;
using Vallador;

public static class GreyMapFeature
{
    /// <summary>
    /// Harmony id used to patch, and to remove every patch this class added on failure or when
    /// nothing was packed.
    /// </summary>
    const string Owner = "ralnotra.research.map-storage-cached-read";
    const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Weak table from map to its packed storage, so an entry does not keep a discarded map alive;
    /// a map found here has _data set to null or to AtlasMarker.
    /// </summary>
    static readonly ConditionalWeakTable<MapSO, PackedMapStorage> Maps = new ConditionalWeakTable<MapSO, PackedMapStorage>();
    /// <summary>
    /// Empty array used only as an identity sentinel in _data; readers compare it by reference and
    /// then read from atlasStorage, so only one atlas map can be bound at a time.
    /// </summary>
    static readonly byte[] AtlasMarker = new byte[0];
    /// <summary>
    /// Storage of the one bound atlas map, set by Bind and cleared by Restore.
    /// </summary>
    static PackedMapStorage atlasStorage;
    /// <summary>
    /// Reflected _data field of MapSO, set before any patch is applied; the readers use it, and the
    /// transpiler uses it to find array loads.
    /// </summary>
    static FieldInfo data;

    /// <summary>
    /// Returns a status message for the expected refusals instead of throwing; output is the path
    /// of the tab-separated report with one row per packed map.
    /// </summary>
    public static string Install(string output)
    {
        var type = typeof(MapSO);
        data = type.GetField("_data", Instance);
        // Stops before patching anything if the raw field is missing or is not a byte array.
        if (data == null || data.FieldType != typeof(byte[])) return "Stock grayscale field unavailable";
        var getters = new List<MethodInfo>();
        // Only the (int, int) overloads are taken; Rewrite is later applied to each of these and
        // to the Size getter.
        foreach (var name in new[] { "GreyByte", "GreyFloat", "PixelByte", "GetPixelByte", "GetPixelFloat", "GetPixelColor", "GetPixelColor32", "GetPixelHeightAlpha" })
            getters.Add(type.GetMethod(name, Instance, null, new[] { typeof(int), typeof(int) }, null));
        getters.Add(type.GetProperty("Size", Instance).GetGetMethod());
        var writers = new List<MethodInfo>();
        // Each method here that can change or rebuild the pixel data gets the Restore prefix, so
        // it works on an expanded array.
        foreach (var name in new[] { "CompileGreyscale", "CompileHeightAlpha", "CompileRGB", "CompileRGBA" })
            writers.Add(type.GetMethod(name, Instance, null, Type.EmptyTypes, null));
        writers.Add(type.GetMethod("CompileToTexture", Instance, null, new[] { typeof(byte) }, null));
        writers.Add(type.GetMethod("SetPixel", Instance, null, new[] { typeof(int), typeof(int), typeof(byte) }, null));
        // Takes every CreateMap and CreateMapRGBQuantized overload declared on MapSO itself, not
        // inherited ones.
        foreach (var method in type.GetMethods(Instance))
            if (method.DeclaringType == type && (method.Name == "CreateMap" || method.Name == "CreateMapRGBQuantized"))
                writers.Add(method);
        // Refuses when any target is missing or already has patches from anyone, so these patches
        // never stack on others.
        foreach (var method in getters)
            if (method == null || Harmony.GetPatchInfo(method) != null) return "Stock map getter unavailable or already owned";
        foreach (var method in writers)
            if (method == null || Harmony.GetPatchInfo(method) != null) return "Stock map writer unavailable or already owned";
        var harmony = new Harmony(Owner);
        var changed = new List<MapSO>();
        try
        {
            foreach (var method in getters)
                harmony.Patch(method, transpiler: new HarmonyMethod(typeof(GreyMapFeature), nameof(Rewrite)));
            foreach (var method in writers)
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(GreyMapFeature), nameof(Restore)));
            // One builder serves every biome map, because its lookup table is large and is cleaned
            // after each pack.
            var palette = new BiomePalette.Builder();
            using (var log = File.CreateText(output))
            {
                log.WriteLine("map\traw_bytes\tpacked_bytes\tpack_ms\tchecked_positions");
                foreach (var map in Resources.FindObjectsOfTypeAll<MapSO>())
                {
                    // Only compiled maps hold data to pack.
                    if (map == null || !map.IsCompiled) continue;
                    // Exact type matches: subclasses other than the two named ones are skipped.
                    var grayscale = map.GetType() == type && map.BitsPerPixel == 1;
                    var biome = map.GetType() == typeof(CBAttributeMapSO) && map.BitsPerPixel == 3;
                    // atlasStorage is read on each pass, so once one atlas is bound, later atlas
                    // maps are left as they are.
                    var atlas = atlasStorage == null && map.GetType() == typeof(CBTextureAtlasSO) && map.BitsPerPixel == 3;
                    if (!grayscale && !biome && !atlas) continue;
                    // Flushes after each packed map so that finished rows stay in the report if a
                    // later map throws.
                    if (Pack(map, biome ? palette : null, atlas, changed, log)) log.Flush();
                }
            }
            if (changed.Count != 0) return "Installed " + changed.Count + " maps";
            // When no map qualified, the patches are removed and the stock getters run unchanged.
            harmony.UnpatchAll(Owner);
            return "No supported maps";
        }
        catch
        {
            // Any exception, including a probe mismatch, restores every map already bound and
            // removes all patches before rethrowing.
            foreach (var map in changed) Restore(map);
            harmony.UnpatchAll(Owner);
            throw;
        }
    }

    /// <summary>
    /// Packs, binds and verifies one map. Returns false and leaves the map untouched when the data
    /// is small, inconsistent or unpackable, and throws if packed reads differ from raw ones.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool Pack(MapSO map, BiomePalette.Builder palette, bool atlas, List<MapSO> touched, TextWriter log)
    {
        var raw = (byte[])data.GetValue(map);
        // Skips maps under 512 KiB and requires exact geometry; e.g. a 1024 × 512 map at 1 byte
        // per pixel must hold exactly 524288 bytes. The long casts keep the products from
        // overflowing int.
        if (raw == null || raw.Length < 512 * 1024 || map.RowWidth != (long)map.Width * map.BitsPerPixel
            || raw.Length != (long)map.RowWidth * map.Height) return false;
        var start = Stopwatch.GetTimestamp();
        var atlasPack = atlas ? TiledRgbMap.Pack(raw, map.Width, map.Height) : null;
        // Only one packer runs: the atlas packer, else the palette when a builder is given, else
        // the grey packer.
        var grayscalePack = atlas || palette != null ? null : PackedGreyMap.Pack(raw, map.Width, map.Height);
        // compact true lets the palette pick the narrowest index width; it returns null beyond 255
        // colours or on invalid length.
        var paletteMap = palette == null ? null : palette.Pack(raw, true);
        if (grayscalePack == null && paletteMap == null && atlasPack == null) return false;
        var packedStorage = new PackedMapStorage(grayscalePack, paletteMap, atlasPack);
        // The time covers packing only, not the probes.
        var ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        var probes = new Probe[128];
        // The fixed seed gives the same positions on every run; probes 0 and 1 are the two
        // opposite corners.
        var random = new System.Random(32893);
        for (var i = 0; i < probes.Length; i++)
        {
            var x = i == 0 ? 0 : i == 1 ? map.Width - 1 : random.Next(map.Width);
            var y = i == 0 ? 0 : i == 1 ? map.Height - 1 : random.Next(map.Height);
            // These reads go through the patched getters while _data still holds the raw array, so
            // they serve as the reference.
            probes[i] = Probe.Read(map, x, y);
        }
        // Added before Bind, so if the probe check below throws, the catch in Install restores
        // this map too.
        touched.Add(map);
        Bind(map, packedStorage);
        foreach (var probe in probes)
        {
            var after = Probe.Read(map, probe.X, probe.Y);
            if (!probe.Same(after)) throw new InvalidOperationException("Packed-map probe mismatch in " + map.MapName);
        }
        // Size now goes through Length, so this confirms that the packed length equals the raw
        // length.
        if (map.Size != raw.Length) throw new InvalidOperationException("Packed-map size changed");
        log.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3:F3}\t{4}",
            map.MapName, raw.Length, packedStorage.PackedBytes, ms, probes.Length));
        return true;
    }

    /// <summary>
    /// Harmony prefix on every writer, and also called directly by Install on failure. Writes the
    /// expanded bytes back to _data and drops the binding; maps that are not bound are left alone.
    /// </summary>
    static void Restore(MapSO __instance)
    {
        PackedMapStorage packed;
        if (!Maps.TryGetValue(__instance, out packed)) return;
        data.SetValue(__instance, packed.Expand());
        Maps.Remove(__instance);
        // Frees the single atlas slot so another atlas could be bound.
        if (ReferenceEquals(packed, atlasStorage)) atlasStorage = null;
    }

    /// <summary>
    /// Snapshot of every patched getter at one position, plus two reads at fractional coordinates.
    /// </summary>
    struct Probe
    {
        internal int X, Y;
        byte raw, @get;
        byte[] pixel;
        float grey, intensity, bilinear;
        Color color, interpolatedColor;
        Color32 color32;
        MapSO.HeightAlpha height;

        internal static Probe Read(MapSO map, int x, int y)
        {
            // The fractional offsets put the interpolated samples between grid positions rather
            // than on them.
            var xf = (x + .3125) / map.Width;
            var yf = (y + .6875) / map.Height;
            return new Probe {
                X = x,
                Y = y,
                raw = map.GreyByte(x, y),
                @get = map.GetPixelByte(x, y),
                pixel = map.PixelByte(x, y),
                grey = map.GreyFloat(x, y),
                intensity = map.GetPixelFloat(x, y),
                color = map.GetPixelColor(x, y),
                color32 = map.GetPixelColor32(x, y),
                height = map.GetPixelHeightAlpha(x, y),
                bilinear = map.GetPixelFloat(xf, yf),
                interpolatedColor = map.GetPixelColor(xf, yf)
            };
        }

        /// <summary>
        /// Floats are compared with Equals, so two NaN values count as equal; the byte arrays must
        /// match in length and content.
        /// </summary>
        internal bool Same(Probe other)
        {
            if (pixel.Length != other.pixel.Length) return false;
            for (var i = 0; i < pixel.Length; i++) if (pixel[i] != other.pixel[i]) return false;
            return raw == other.raw && @get == other.@get && grey.Equals(other.grey) && intensity.Equals(other.intensity)
                && bilinear.Equals(other.bilinear) && color.Equals(other.color) && interpolatedColor.Equals(other.interpolatedColor)
                && color32.Equals(other.color32) && height.height.Equals(other.height.height) && height.alpha.Equals(other.height.alpha);
        }
    }

    /// <summary>
    /// Transpiler for each getter. Each target instruction is replaced by ldarg.0 and a static
    /// call, and the array and index already on the stack become the first arguments. For example,
    /// ldarg.0, ldfld _data, ldloc i, ldelem.u1 becomes ldarg.0, ldfld _data, ldloc i, ldarg.0,
    /// call Read.
    /// </summary>
    static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> original, MethodBase __originalMethod, ILGenerator generator)
    {
        var instructions = new List<CodeInstruction>(original);
        var sizeRead = __originalMethod.Name == "get_Size";
        var opcode = sizeRead ? OpCodes.Ldlen : OpCodes.Ldelem_U1;
        var count = instructions.FindAll(instruction => instruction.opcode == opcode).Count;
        // Requires one target opcode per _data load, so each loaded array is used by exactly one
        // replaced instruction; otherwise the throw aborts the patch, and Install undoes
        // everything.
        if (count == 0 || count != instructions.FindAll(instruction => instruction.LoadsField(data)).Count)
            throw new InvalidOperationException("Unexpected stock grayscale IL in " + __originalMethod.Name);
        // The three-byte colour sequence is fused first; any single-byte reads left in other
        // branches are rewritten by the loop below.
        if (__originalMethod.Name == "GetPixelColor32" && !FuseRgbReads(instructions))
            throw new InvalidOperationException("Unexpected stock Color32 RGB branch");
        // count is taken before fusion. Methods with several reads, and PixelByte, cache the table
        // lookup in a local, so only the first read in a call searches Maps.
        var instanceRead = !sizeRead && (count > 1 || __originalMethod.Name == "PixelByte");
        var packed = instanceRead ? generator.DeclareLocal(typeof(PackedMapStorage)) : null;
        var readMethod = AccessTools.DeclaredMethod(typeof(GreyMapFeature),
            sizeRead ? nameof(Length) : instanceRead ? nameof(ReadCached) : nameof(Read));
        if (instanceRead) {
            // Clears the local at method entry so that each call starts with no cached storage.
            yield return new CodeInstruction(OpCodes.Ldnull);
            yield return new CodeInstruction(OpCodes.Stloc, packed);
        }
        foreach (var instruction in instructions) {
            if (instruction.opcode != opcode) { yield return instruction; continue; }
            var self = new CodeInstruction(OpCodes.Ldarg_0);
            // The replaced instruction's labels and exception blocks move to its first
            // replacement, so branches that targeted the load land on the new sequence.
            self.labels.AddRange(instruction.labels);
            self.blocks.AddRange(instruction.blocks);
            yield return self;
            if (instanceRead) yield return new CodeInstruction(OpCodes.Ldloca, packed);
            yield return new CodeInstruction(OpCodes.Call, readMethod);
        }
    }

    /// <summary>
    /// A non-null array is indexed as before. A null array with no binding is indexed anyway and
    /// throws NullReferenceException, as the stock code did.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static byte Read(byte[] source, int index, MapSO owner)
    {
        if (ReferenceEquals(source, AtlasMarker)) return atlasStorage.Read(index);
        PackedMapStorage packed;
        return source != null || !Maps.TryGetValue(owner, out packed) ? source[index] : packed.Read(index);
    }

    /// <summary>
    /// Like Read, but it stores the storage it finds in the caller's local, so later reads in the
    /// same call skip the table.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static byte ReadCached(byte[] source, int index, MapSO owner, ref PackedMapStorage packed)
    {
        if (ReferenceEquals(source, AtlasMarker)) return atlasStorage.Read(index);
        if (source != null) return source[index];
        if (packed != null || Maps.TryGetValue(owner, out packed)) return packed.Read(index);
        return source[index];
    }

    /// <summary>
    /// Maps.Add throws if the map is already bound, so a map must be restored before it is bound
    /// again. Non-atlas maps get null data, which sends reads to the table; the atlas gets the
    /// shared marker and becomes atlasStorage.
    /// </summary>
    internal static void BindValueForReplay(MapSO owner, PackedMapStorage packed) { Bind(owner, packed); }
    static void Bind(MapSO owner, PackedMapStorage packed)
    {
        Maps.Add(owner, packed);
        if (packed.Atlas == null) { data.SetValue(owner, null); return; }
        atlasStorage = packed; data.SetValue(owner, AtlasMarker);
    }

    /// <summary>
    /// index is the byte offset of red, and index / 3 is the pixel. Packed pixels keep red in the
    /// low byte, then green, then blue; alpha stays 255, as in the constructor call it replaces.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Color32 ReadColor32(byte[] source, int index, MapSO owner)
    {
        if (ReferenceEquals(source, AtlasMarker))
        {
            var v = atlasStorage.Atlas.Pixel(index / 3);
            return new Color32((byte)v, (byte)(v >> 8), (byte)(v >> 16), byte.MaxValue);
        }
        if (source != null) return new Color32(source[index], source[index + 1], source[index + 2], byte.MaxValue);
        PackedMapStorage packed;
        if (Maps.TryGetValue(owner, out packed))
        {
            var v = packed.Pixel(index / 3);
            return new Color32((byte)v, (byte)(v >> 8), (byte)(v >> 16), byte.MaxValue);
        }
        // Unbound null data fails in the same way as the indexing it replaces.
        throw new NullReferenceException();
    }

    /// <summary>
    /// Finds the 21-instruction sequence that reads _data[index], [index + 1] and [index + 2] and
    /// builds a Color32 with alpha 255. It keeps the first four instructions, which leave the array
    /// and index on the stack, and replaces the rest with ldarg.0 and a call to ReadColor32.
    /// Returns false when no such sequence is found.
    /// </summary>
    static bool FuseRgbReads(List<CodeInstruction> body)
    {
        FieldInfo index = AccessTools.DeclaredField(typeof(MapSO), "index");
        ConstructorInfo ctor = AccessTools.Constructor(
            typeof(Color32), new[] { typeof(byte), typeof(byte), typeof(byte), typeof(byte) }, false);
        if (index == null || ctor == null) return false;
        // start + 20 < Count keeps the whole window inside the body.
        for (int start = 0; start + 20 < body.Count; start++)
        {
            if (body[start].opcode == OpCodes.Ldarg_0
                && body[start + 1].LoadsField(data)
                && body[start + 2].opcode == OpCodes.Ldarg_0
                && body[start + 3].LoadsField(index)
                && body[start + 4].opcode == OpCodes.Ldelem_U1
                && body[start + 5].opcode == OpCodes.Ldarg_0
                && body[start + 6].LoadsField(data)
                && body[start + 7].opcode == OpCodes.Ldarg_0
                && body[start + 8].LoadsField(index)
                && body[start + 9].opcode == OpCodes.Ldc_I4_1
                && body[start + 10].opcode == OpCodes.Add
                && body[start + 11].opcode == OpCodes.Ldelem_U1
                && body[start + 12].opcode == OpCodes.Ldarg_0
                && body[start + 13].LoadsField(data)
                && body[start + 14].opcode == OpCodes.Ldarg_0
                && body[start + 15].LoadsField(index)
                && body[start + 16].opcode == OpCodes.Ldc_I4_2
                && body[start + 17].opcode == OpCodes.Add
                && body[start + 18].opcode == OpCodes.Ldelem_U1
                && body[start + 19].LoadsConstant(255)
                && body[start + 20].opcode == OpCodes.Newobj
                && Equals(body[start + 20].operand, ctor))
            {
                // A label or block inside the window would be lost or shifted by the edit, so such
                // a match is refused.
                for (int i = start + 1; i <= start + 20; i++)
                    if (body[i].labels.Count != 0 || body[i].blocks.Count != 0) return false;
                body.RemoveRange(start + 4, 17);
                body.Insert(start + 4, new CodeInstruction(OpCodes.Ldarg_0));
                body.Insert(start + 5,
                    new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(GreyMapFeature), nameof(ReadColor32))));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces ldlen in get_Size, so the reported size is the unpacked byte count.
    /// </summary>
    static int Length(byte[] source, MapSO owner)
    {
        if (ReferenceEquals(source, AtlasMarker)) return atlasStorage.Length;
        PackedMapStorage packed;
        return source != null || !Maps.TryGetValue(owner, out packed) ? source.Length : packed.Length;
    }
}

/// <summary>
/// Holds one packed form; in every member the grey pack takes precedence over the atlas, and the
/// atlas over the biome palette.
/// </summary>
internal sealed class PackedMapStorage
{
    readonly PackedGreyMap grey; readonly BiomePalette rgb; readonly TiledRgbMap atlas;
    internal PackedMapStorage(PackedGreyMap grey, BiomePalette rgb, TiledRgbMap atlas = null) { this.grey = grey; this.rgb = rgb; this.atlas = atlas; }
    internal int Length { get { return grey == null ? atlas == null ? rgb.RawBytes : atlas.RawBytes : grey.Length; } }
    internal long PackedBytes { get { return grey == null ? atlas != null ? atlas.PackedBytes : rgb.PackedBytes : grey.PackedBytes; } }
    internal TiledRgbMap Atlas { get { return atlas; } }
    internal byte[] Expand() { return grey == null ? atlas == null ? rgb.Expand() : atlas.Expand() : grey.Expand(); }
    /// <summary>
    /// RGB forms split the byte index into a pixel and a channel; e.g. index 7 gives pixel 2,
    /// channel 1, shift 8, which is the green byte. The explicit bounds check stands in for the
    /// array's own check.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal byte Read(int index) { if (grey != null) return grey.Read(index); if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
        var pixel = index / 3; return (byte)(Pixel(pixel) >> ((index - pixel * 3) << 3)); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal uint Pixel(int pixel)
    {
        if (atlas != null) return atlas.Pixel(pixel);
        return rgb.Pixel(pixel);
    }
}

/// <summary>
/// Palette of packed colours plus per-pixel indices stored 8 / bits to a byte, with lane 0 in the
/// low bits.
/// </summary>
public sealed class BiomePalette : IPackedRgbMap
{
    readonly int count, shift, laneMask, valueMask;
    readonly uint[] colors;
    readonly byte[] indices;
    BiomePalette(int count, int bits, uint[] colors, byte[] indices)
    {
        this.count = count;
        // shift is log2 of the lanes per byte: 4 bits gives 2 lanes and shift 1, 2 bits gives 4
        // lanes and shift 2, 1 bit gives 8 lanes and shift 3, and 8 bits gives shift 0.
        shift = bits == 4 ? 1 : bits == 2 ? 2 : bits == 1 ? 3 : 0;
        laneMask = (1 << shift) - 1;
        valueMask = (1 << bits) - 1;
        this.colors = colors;
        this.indices = indices;
    }

    public int RawBytes { get { return count * 3; } }
    /// <summary>
    /// Counts 4 bytes per palette colour on top of the index bytes.
    /// </summary>
    public int PackedBytes { get { return indices.Length + colors.Length * 4; } }
    public int Colors { get { return colors.Length; } }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public uint Pixel(int pixel)
    {
        if ((uint)pixel >= (uint)count) throw new IndexOutOfRangeException();
        // 8 >> shift equals the bit width, so lane is the bit offset inside the byte; e.g. with
        // 2-bit indices, pixel 6 is in byte 1, lane 2, bits 4–5.
        var lane = (pixel & laneMask) * (8 >> shift);
        return colors[(indices[pixel >> shift] >> lane) & valueMask];
    }

    /// <summary>
    /// Rebuilds the raw layout with red, green and blue bytes per pixel.
    /// </summary>
    public byte[] Expand()
    {
        var raw = new byte[RawBytes];
        for (int pixel = 0, offset = 0; pixel < count; pixel++) {
            var color = Pixel(pixel);
            raw[offset++] = (byte)color;
            raw[offset++] = (byte)(color >> 8);
            raw[offset++] = (byte)(color >> 16);
        }
        return raw;
    }

    public sealed class Builder
    {
        /// <summary>
        /// Maps a 24-bit colour to its palette position plus one; zero means unseen, which caps the
        /// palette at 255 colours.
        /// </summary>
        readonly byte[] lookup = new byte[1 << 24];
        readonly uint[] colors = new uint[255];

        public BiomePalette Pack(byte[] rgb, bool compact)
        {
            // Needs at least 1024 bytes and a whole number of pixels.
            if (rgb == null || rgb.Length < 1024 || rgb.Length % 3 != 0) return null;
            int colorCount = 0;
            try
            {
                for (int i = 0; i < rgb.Length; i += 3) {
                    int color = Color(rgb, i);
                    if (lookup[color] == 0) {
                        // A 256th distinct colour makes the data unpackable; the finally block
                        // still cleans the table.
                        if (colorCount == colors.Length) return null;
                        colors[colorCount++] = (uint)color;
                        lookup[color] = (byte)colorCount;
                    }
                }
                var result = new uint[colorCount];
                Array.Copy(colors, result, result.Length);
                var count = rgb.Length / 3;
                // compact picks the narrowest width; e.g. 3 colours give 2 bits and 4 pixels per
                // byte, so 10 pixels need 3 bytes.
                var bits = !compact ? 8 : colorCount <= 2 ? 1 : colorCount <= 4 ? 2 : colorCount <= 16 ? 4 : 8;
                var lanes = 8 / bits;
                var packed = new byte[(count + lanes - 1) / lanes];
                for (int pixel = 0, offset = 0; pixel < count; pixel += lanes)
                {
                    // end trims the last group when the pixel count is not a multiple of lanes;
                    // offset keeps advancing by 3 bytes per pixel across groups.
                    int value = 0, end = Math.Min(lanes, count - pixel);
                    for (int lane = 0; lane < end; lane++, offset += 3)
                        value |= (lookup[Color(rgb, offset)] - 1) << (lane * bits);
                    packed[pixel / lanes] = (byte)value;
                }
                return new BiomePalette(count, bits, result, packed);
            }
            finally
            {
                // Resets only the entries set by this call, so the next Pack can reuse the 16 MiB
                // table without clearing it all.
                for (int i = 0; i < colorCount; i++) lookup[colors[i]] = 0;
            }
        }

        /// <summary>
        /// Red goes in the low byte, then green, then blue, which is the layout Pixel returns and
        /// Expand writes back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        static int Color(byte[] rgb, int offset) { return rgb[offset] | (rgb[offset + 1] << 8) | (rgb[offset + 2] << 16); }
    }
}
