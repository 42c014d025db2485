/*
 * Reads a binary recipe that describes a bundle file as a prefix followed by back-to-back blocks,
 * each stored raw or LZ4-compressed, and uses it three ways. Verify checks the bundle's length, a
 * SHA-256 of its prefix and a SHA-256 of the stored bytes of each block that carries edits.
 * PrepareFile writes a cached copy that starts with a replacement prefix, copies unedited blocks
 * as stored and writes edited blocks decoded with listed byte offsets set to zero. CopyRange reads
 * any range of the original decoded content, decoding blocks as needed into a caller-owned
 * BlockBuffers that is reused across reads.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal sealed class ParallaxBundleSource
{
    /// <summary>
    /// Blocks in file order; Raw offsets grow by Length and Disk offsets by Packed, so consecutive
    /// blocks sit back to back both in decoded content and on disk.
    /// </summary>
    private readonly Block[] blocks;
    private readonly long size;
    private readonly long prefixLength;
    /// <summary>
    /// Length of the file PrepareFile produces; the cache check compares the existing file against
    /// it.
    /// </summary>
    private readonly long revisedSize;
    private readonly byte[] prefixHash;
    private readonly byte[] revisedPrefix;
    private readonly string recipe;
    internal readonly string Path;

    internal ParallaxBundleSource(string path, string recipe)
    {
        Path = path;
        this.recipe = recipe;
        using (var index = new BinaryReader(File.OpenRead(recipe)))
        {
            // The recipe is read in this order: bundle size, prefix length, 32-byte prefix hash,
            // counted replacement prefix, block table, then edit entries; any trailing byte is
            // rejected below.
            size = index.ReadInt64();
            prefixLength = index.ReadInt64();
            prefixHash = index.ReadBytes(32);
            // Count limits keep allocations bounded: at most 2 MiB (2 << 20) of prefix, 100000
            // blocks and 1 MiB per block length.
            revisedPrefix = index.ReadBytes(Count(index, 2 << 20));
            blocks = new Block[Count(index, 100000)];
            long raw = 0;
            // The first block starts on disk right after the prefix. Example: a prefix of 100 and
            // blocks packed as 400 and 500 give Disk 100 and 500, and the running total 1000 must
            // equal size.
            long disk = prefixLength;
            for (int item = 0; item < blocks.Length; item++)
            {
                var block = new Block { Disk = disk, Raw = raw, Length = Count(index, 1 << 20), Packed = Count(index, 1 << 20), Compressed = index.ReadUInt16() == 3 };
                // An uncompressed block must store exactly as many bytes as it decodes to, because
                // it is read and copied without decoding.
                if (block.Length == 0 || block.Packed == 0 || (!block.Compressed && block.Length != block.Packed))
                {
                    throw new InvalidDataException("Invalid Parallax bundle block size: " + recipe);
                }

                blocks[item] = block;
                raw += block.Length;
                disk += block.Packed;
            }

            // Count rejects zero, so at least one block must carry edits.
            int edited = Count(index, blocks.Length);
            for (int item = 0; item < edited; item++)
            {
                // Block is a class, so setting Edits and Checksum here changes the entry held in
                // blocks.
                Block block = blocks[index.ReadInt32()];
                // Each edited block needs at least one and at most Length edit offsets.
                block.Edits = new int[Count(index, block.Length)];
                block.Checksum = index.ReadBytes(32);
                for (int edit = 0; edit < block.Edits.Length; edit++)
                {
                    block.Edits[edit] = index.ReadInt32();
                }
            }

            // These checks run after the whole recipe is read: the block table must end exactly at
            // the bundle size and nothing may follow the edit entries.
            if (disk != size || index.BaseStream.Position != index.BaseStream.Length || prefixLength < 1 || prefixLength > 2 << 20)
            {
                throw new InvalidDataException("Invalid bundle index: " + recipe);
            }

            // Edited blocks are written decoded (Length bytes) and others as stored (Packed
            // bytes). Example: a 300-byte replacement prefix plus an edited block (Length 1000,
            // Packed 400) and an unedited one (500, 500) gives 300 + 1000 + 500 = 1800.
            revisedSize = revisedPrefix.Length;
            foreach (Block block in blocks)
            {
                revisedSize += block.Edits == null ? block.Packed : block.Length;
            }
        }
    }

    /// <summary>
    /// Reads a 32-bit count and rejects anything outside 1..limit, which also rules out negatives.
    /// </summary>
    private static int Count(BinaryReader reader, int limit)
    {
        int value = reader.ReadInt32();
        if (value < 1 || value > limit)
        {
            throw new InvalidDataException("Invalid bundle index count");
        }

        return value;
    }

    /// <summary>
    /// Throws InvalidDataException when the bundle does not match the recipe; only the total
    /// length, the prefix and each edited block's stored bytes are checked, unedited blocks are not
    /// hashed.
    /// </summary>
    internal void Verify()
    {
        using (FileStream input = File.OpenRead(Path))
        using (SHA256 sha = SHA256.Create())
        {
            // prefixLength is at most 2 MiB after construction, so the int cast cannot overflow.
            var prefix = new byte[(int)prefixLength];
            ReadAt(input, 0, prefix, prefix.Length);
            if (input.Length != size || !Matches(sha.ComputeHash(prefix), prefixHash))
            {
                throw new InvalidDataException("Parallax bundle layout differs: " + Path);
            }

            var buffers = new BlockBuffers();
            foreach (Block block in blocks)
            {
                if (block.Edits != null)
                {
                    // The checksum covers the stored, possibly compressed bytes, so no decoding is
                    // needed here.
                    BlockBuffers.Ensure(ref buffers.Packed, block.Packed);
                    ReadAt(input, block.Disk, buffers.Packed, block.Packed);
                    if (!Matches(sha.ComputeHash(buffers.Packed, 0, block.Packed), block.Checksum))
                    {
                        throw new InvalidDataException("Parallax bundle metadata differs: " + Path);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the path of the rebuilt file in cache, reusing an existing one when its marker holds
    /// the current key and its length equals revisedSize; otherwise it rebuilds through a temporary
    /// file.
    /// </summary>
    internal string PrepareFile(string cache)
    {
        string hash;
        using (FileStream input = File.OpenRead(recipe))
        using (SHA256 sha = SHA256.Create())
        {
            hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }

        string name = System.IO.Path.GetFileNameWithoutExtension(Path);
        string file = System.IO.Path.Combine(cache, name + ".unity3d");
        string marker = file + ".source";
        // The key joins the recipe's SHA-256 in hex with the bundle's last write time, so a change
        // to either file forces a rebuild.
        string key = hash + ":" + File.GetLastWriteTimeUtc(Path).Ticks;
        if (File.Exists(marker) && File.ReadAllText(marker) == key && File.Exists(file) && new FileInfo(file).Length == revisedSize)
        {
            return file;
        }

        // A unique temporary name opened with CreateNew keeps concurrent builds from writing into
        // the same file, and the result is moved into place only once complete.
        string part = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream input = File.OpenRead(Path))
            using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
            {
                output.Write(revisedPrefix, 0, revisedPrefix.Length);
                byte[] bytes = new byte[1 << 20];
                var buffers = new BlockBuffers();
                int index = 0;
                // index advances inside the body, including when a run of unedited blocks is
                // merged below.
                while (index < blocks.Length)
                {
                    Block block = blocks[index++];
                    if (block.Edits != null)
                    {
                        // Decode returns a shared buffer that may be longer than the block, so
                        // only block.Length bytes are written; zeroing it in place is harmless
                        // because it is refilled on the next Decode.
                        byte[] decoded = Decode(input, block, buffers);
                        foreach (int edit in block.Edits)
                        {
                            decoded[edit] = 0;
                        }
                        output.Write(decoded, 0, block.Length);
                    }
                    else
                    {
                        long remaining = block.Packed;
                        // Unedited neighbours are contiguous on disk, so a whole run is copied in
                        // one sequential pass in 1 MiB chunks instead of seeking per block.
                        while (index < blocks.Length && blocks[index].Edits == null)
                        {
                            remaining += blocks[index++].Packed;
                        }

                        input.Position = block.Disk;
                        while (remaining > 0)
                        {
                            int read = (int)Math.Min(remaining, bytes.Length);
                            ReadExactly(input, bytes, 0, read);
                            output.Write(bytes, 0, read);
                            remaining -= read;
                        }
                    }
                }
            }

            // File.Replace needs an existing target, so a first build uses File.Move instead.
            if (File.Exists(file))
            {
                File.Replace(part, file, null);
            }
            else
            {
                File.Move(part, file);
            }

            // The marker is written only after the file is in place, so a crash before this point
            // leaves a stale or missing marker and the next call rebuilds.
            File.WriteAllText(marker, key);
            return file;
        }
        finally
        {
            // After a successful move the temporary file is gone; this deletes it only when
            // building or moving failed.
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    /// <summary>
    /// Fills destination with original decoded content starting at rawOffset, across as many blocks
    /// as needed; edits are not applied. Throws EndOfStreamException when the range runs past the
    /// last block.
    /// </summary>
    internal void CopyRange(Stream input, long rawOffset, byte[] destination, BlockBuffers buffers)
    {
        int index = Find(rawOffset);
        int done = 0;
        while (done < destination.Length && index < blocks.Length)
        {
            Block block = blocks[index++];
            // Only the first block can give a non-zero offset; after it rawOffset equals the next
            // block's Raw.
            int offset = (int)(rawOffset - block.Raw);
            int count = Math.Min(block.Length - offset, destination.Length - done);
            // Compressed blocks are decoded whole, while uncompressed ones read just the needed
            // span straight into destination.
            if (block.Compressed)
            {
                Buffer.BlockCopy(Decode(input, block, buffers), offset, destination, done, count);
            }
            else
            {
                input.Position = block.Disk + offset;
                ReadExactly(input, destination, done, count);
            }

            done += count;
            rawOffset += count;
        }

        if (done != destination.Length)
        {
            throw new EndOfStreamException(Path);
        }
    }

    /// <summary>
    /// Binary search for the last block whose Raw is at or below position, or block 0 for smaller
    /// positions. Example: Raw 0, 1000 and 1500 with position 1200: item 1 sets first to 1, item 2
    /// sets limit to 2, and 1 is returned.
    /// </summary>
    private int Find(long position)
    {
        int first = 0;
        int limit = blocks.Length;
        while (first + 1 < limit)
        {
            int item = (first + limit) >> 1;
            if (position < blocks[item].Raw)
            {
                limit = item;
            }
            else
            {
                first = item;
            }
        }

        return first;
    }

    /// <summary>
    /// Decodes one LZ4 block into buffers.Decoded and returns that shared array, valid until the
    /// next call with the same buffers; an uncompressed block returns buffers.Packed as read. Every
    /// length and offset is checked against both buffers before copying.
    /// </summary>
    private static byte[] Decode(Stream input, Block block, BlockBuffers buffers)
    {
        BlockBuffers.Ensure(ref buffers.Packed, block.Packed);
        byte[] packed = buffers.Packed;
        ReadAt(input, block.Disk, packed, block.Packed);
        if (!block.Compressed)
        {
            return packed;
        }

        BlockBuffers.Ensure(ref buffers.Decoded, block.Length);
        byte[] decoded = buffers.Decoded;
        int src = 0;
        int dst = 0;
        while (src < block.Packed)
        {
            // The token's high nibble is the literal length and its low nibble the match length
            // minus 4.
            int token = packed[src++];
            int length = Extend(packed, ref src, token >> 4, block.Packed);
            if (length > block.Packed - src || length > block.Length - dst)
            {
                throw new InvalidDataException("Invalid LZ4 literals");
            }

            Buffer.BlockCopy(packed, src, decoded, dst, length);
            src += length;
            dst += length;
            // The last sequence holds literals only, so reaching the end of input here ends the
            // block.
            if (src == block.Packed)
            {
                break;
            }

            if (block.Packed - src < 2)
            {
                throw new InvalidDataException("Truncated LZ4 match distance");
            }

            // The match distance is a 16-bit little-endian value counted back from the current
            // output position.
            int distance = packed[src] | (packed[src + 1] << 8);
            src += 2;
            int match = Extend(packed, ref src, token & 15, block.Packed) + 4;
            int from = dst - distance;
            if (distance == 0 || from < 0 || match > block.Length - dst)
            {
                throw new InvalidDataException("Invalid LZ4 match");
            }

            // Buffer.BlockCopy copies as if through a temporary buffer, so an overlapping match
            // would not repeat its pattern; the else branch repeats it by doubling. Example:
            // distance 2 and match 7 copy 2 bytes, then 2 more (4 done), then 3 more (7 done).
            if (match <= distance)
            {
                Buffer.BlockCopy(decoded, from, decoded, dst, match);
            }
            else
            {
                Buffer.BlockCopy(decoded, from, decoded, dst, distance);
                for (int copied = distance; copied < match; copied *= 2)
                {
                    Buffer.BlockCopy(decoded, dst, decoded, dst + copied, Math.Min(copied, match - copied));
                }
            }

            dst += match;
        }

        // A block must decode to exactly its recorded length.
        if (dst != block.Length)
        {
            throw new InvalidDataException("Invalid LZ4 block length");
        }

        return decoded;
    }

    /// <summary>
    /// Applies LZ4 length extension: a nibble of 15 is followed by bytes that are added until one
    /// is below 255. Example: 15, then bytes 255 and 10, gives 280.
    /// </summary>
    private static int Extend(byte[] packed, ref int at, int length, int limit)
    {
        if (length != 15)
        {
            return length;
        }

        int value;
        do
        {
            if (at == limit)
            {
                throw new InvalidDataException("Truncated LZ4 length");
            }

            value = packed[at++];
            length += value;
        } while (value == 255);
        return length;
    }

    internal static void ReadAt(Stream input, long offset, byte[] buffer, int count)
    {
        input.Position = offset;
        ReadExactly(input, buffer, 0, count);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; a zero read means the stream
    /// ended and throws.
    /// </summary>
    private static void ReadExactly(Stream input, byte[] buffer, int start, int count)
    {
        int end = start + count;
        while (start != end)
        {
            int read = input.Read(buffer, start, end - start);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            start += read;
        }
    }

    /// <summary>
    /// Compares two hashes byte by byte; arrays of different length never match.
    /// </summary>
    private static bool Matches(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        for (int item = 0; item < left.Length; item++)
        {
            if (left[item] != right[item])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Disk and Raw are start offsets in the bundle and in decoded content, while Length and Packed
    /// are the decoded and stored sizes; Edits and Checksum stay null for unedited blocks, which is
    /// how the code tells the two kinds apart.
    /// </summary>
    private sealed class Block
    {
        internal long Disk;
        internal long Raw;
        internal int Length;
        internal int Packed;
        internal bool Compressed;
        internal int[] Edits;
        internal byte[] Checksum;
    }

    /// <summary>
    /// Ensure grows a buffer to at least double its size and never shrinks it, but drops its
    /// contents, so callers fill it after Ensure.
    /// </summary>
    internal sealed class BlockBuffers
    {
        internal byte[] Packed = new byte[0];
        internal byte[] Decoded = new byte[0];

        internal static void Ensure(ref byte[] buffer, int required)
        {
            if (buffer.Length < required)
            {
                buffer = new byte[Math.Max(required, buffer.Length * 2)];
            }
        }
    }
}
