/*
 * Stores each recompressed bundle as <key>.bundle in Root, beside a five-line manifest holding the
 * format tag, Engine, key, byte length and SHA-256. Resolve accepts a bundle only when every line
 * matches and the file's hash agrees. It then memoizes the bundle's length and timestamps, so
 * later lookups skip rehashing. Commit moves a staged bundle into place and then writes its
 * manifest; lookups and commits share one lock. Engine comes from the caller, so changing it makes
 * line two of every older manifest fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace DlcCacheFix
{
    // A validated LZ4 bundle is stored under a source-hash key. Manifest sits
    // outside the artifact so Unity's strict stream parser never sees unknown metadata.
    public sealed class CacheStore
    {
        const string CacheFormat = "RALNOTRA-DLC-LZ4-v1";
        public readonly string Root, Engine;
        readonly object gate = new object();
        readonly Dictionary<string, Validated> validated = new Dictionary<string, Validated>();
        public CacheStore(string root, string engine) { Root = Path.GetFullPath(root); Engine = engine; }
        public static string HashFile(string path)
        {
            using (var sha = SHA256.Create()) using (var s = File.OpenRead(path))
                return Hex(sha.ComputeHash(s));
        }
        public static string SourceKey(string path)
        { using (var md5 = MD5.Create()) using (var s = File.OpenRead(path)) return Hex(md5.ComputeHash(s)); }
        /// <summary>
        /// Lowercase hex without separators: bytes 0xAB, 0x01 give "ab01".
        /// </summary>
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Only exactly 32 lowercase hex characters pass, so a key can hold no separator or dot and
        /// the path stays directly in Root; an uppercase key is rejected.
        /// </summary>
        public string BundlePath(string key) { if (key == null || key.Length != 32) throw new ArgumentException("Invalid source key."); foreach (char c in key) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) throw new ArgumentException("Invalid source key."); return Path.Combine(Root, key + ".bundle"); }
        public bool TryResolve(string key, out string path) { lock (gate) return Resolve(key, out path); }
        /// <summary>
        /// Validates every manifest in Root up front, so the memo is filled before bundles load;
        /// keys that BundlePath rejects are skipped, and the return value counts the valid entries.
        /// </summary>
        public int WarmExisting()
        {
            if (!Directory.Exists(Root)) return 0;
            int count = 0;
            foreach (string manifest in Directory.GetFiles(Root, "*.bundle.manifest"))
            {
                string name = Path.GetFileName(manifest);
                string key = name.Substring(0, name.Length - ".bundle.manifest".Length);
                try { string ignored; if (TryResolve(key, out ignored)) count++; } catch (ArgumentException) { }
            }
            return count;
        }
        bool Resolve(string key, out string path)
        {
            path = BundlePath(key); string manifest = path + ".manifest";
            try
            {
                var bundle = new FileInfo(path); var record = new FileInfo(manifest);
                if (!bundle.Exists || !record.Exists || record.Length > 4096) return false;
                Validated known;
                // The memo only short-circuits when the bundle's length and both files' write
                // times are unchanged; any rewrite forces the full manifest check and hash.
                if (validated.TryGetValue(key, out known) && known.Length == bundle.Length &&
                    known.Stamp == bundle.LastWriteTimeUtc.Ticks &&
                    known.ManifestStamp == record.LastWriteTimeUtc.Ticks) return true;
                string[] lines = File.ReadAllLines(manifest);
                long length;
                // NumberStyles.None rejects signs, spaces and group separators, so " 42" or "+42"
                // fails the length line.
                if (lines.Length != 5 || lines[0] != CacheFormat || lines[1] != Engine || lines[2] != key ||
                    !long.TryParse(lines[3], NumberStyles.None, CultureInfo.InvariantCulture, out length) ||
                    length != bundle.Length || lines[4].Length != 64 || HashFile(path) != lines[4]) return false;
                validated[key] = new Validated { Length = bundle.Length, Stamp = bundle.LastWriteTimeUtc.Ticks,
                    ManifestStamp = record.LastWriteTimeUtc.Ticks };
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        sealed class Validated { public long Length, Stamp, ManifestStamp; }
        public void Commit(string key, string temporary)
        {
            BundlePath(key);
            if (!string.Equals((Path.GetDirectoryName(Path.GetFullPath(temporary)) ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Cache staging path escaped root.");
            // Hash and size are taken before the lock, so lookups are not blocked while a large
            // file is read.
            string written = HashFile(temporary);
            long size = new FileInfo(temporary).Length;
            lock (gate) CommitLocked(key, temporary, written, size);
        }
        void CommitLocked(string key, string temporary, string sum, long size)
        {
            string path = BundlePath(key);
            string record = path + ".manifest";
            Directory.CreateDirectory(Root);
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            // The manifest is written under a unique staging name and then moved, so the real
            // manifest name never holds a half-written file; finally removes the staging file if
            // writing or moving fails.
            string staged = path + ".manifest-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllLines(staged, new[] { CacheFormat, Engine, key,
                    size.ToString(CultureInfo.InvariantCulture), sum });
                if (File.Exists(record)) File.Replace(staged, record, null); else File.Move(staged, record);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
            validated[key] = new Validated { Length = size, Stamp = File.GetLastWriteTimeUtc(path).Ticks,
                ManifestStamp = File.GetLastWriteTimeUtc(record).Ticks };
        }
    }
}
