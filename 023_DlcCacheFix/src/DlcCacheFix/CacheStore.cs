/*
 * Stores bundles under Root, each named by a 32-character lowercase hex key and paired with a
 * five-line manifest. The manifest holds a format tag, the engine string, the key, the byte length
 * and a SHA-256 hex digest. Callers stage a file directly inside Root and pass it to Commit, which
 * hashes it, moves it into place and writes the manifest. TryResolve accepts a bundle only when
 * that manifest matches the file on disk. A per-key record of length and write times, shared under
 * one lock, lets repeated lookups skip rehashing while neither file has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace DlcCacheFix {
    public sealed class CacheStore {
        public readonly string Root;
        public readonly string Engine;
        private readonly object gate=new object();
        /// <summary>
        /// Guarded by gate and read or written only inside Resolve and CommitLocked.
        /// </summary>
        private readonly Dictionary<string,Validated> validated=new Dictionary<string,Validated>();
        public CacheStore(string root,string engine) { Root=Path.GetFullPath(root); Engine=engine; }
        public static string HashFile(string path) {
            // Streams the file instead of loading it whole; the 32-byte digest becomes the 64 hex
            // characters Resolve expects on the manifest's last line.
            using(var sha=SHA256.Create()) using(var file=File.OpenRead(path)) return Hex(sha.ComputeHash(file));
        }
        public static string SourceKey(string path) {
            // Non-cryptographic content key only; the separate SHA-256 manifest remains the content check.
            using(var md5=MD5.Create()) using(var file=File.OpenRead(path)) return Hex(md5.ComputeHash(file));
        }
        /// <summary>
        /// BitConverter yields dash-separated uppercase pairs; removing dashes and lowering case
        /// turns {0xAB,0x0F} into "ab0f", matching the lowercase-only check in BundlePath.
        /// </summary>
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
        public string BundlePath(string key) {
            // Keys must be exactly 32 lowercase hex characters, the length SourceKey produces;
            // uppercase, separators or any other character are rejected before a path is built.
            if(key==null||key.Length!=32) throw new ArgumentException("Invalid source key.");
            foreach(char c in key) if(!((c>='0'&&c<='9')||(c>='a'&&c<='f'))) throw new ArgumentException("Invalid source key.");
            return Path.Combine(Root,key+".bundle");
        }
        /// <summary>
        /// A malformed key makes BundlePath throw ArgumentException straight through this method;
        /// WarmExisting catches it.
        /// </summary>
        public bool TryResolve(string key,out string path) { lock(gate) return Resolve(key,out path); }
        public int WarmExisting() {
            if(!Directory.Exists(Root)) return 0;
            int warmed=0;
            foreach(string manifest in Directory.GetFiles(Root,"*.bundle.manifest")) {
                // For "<key>.bundle.manifest" this strips the 16-character suffix to recover
                // <key>; names that do not give a valid key are rejected by BundlePath and
                // skipped.
                string file=Path.GetFileName(manifest), key=file.Substring(0,file.Length-".bundle.manifest".Length);
                try { string ignored; if(TryResolve(key,out ignored)) warmed++; } catch(ArgumentException) {}
            }
            return warmed;
        }
        /// <summary>
        /// Bundle length and the bundle and manifest last-write ticks recorded when the pair last
        /// passed full validation.
        /// </summary>
        private sealed class Validated { public long Length,Stamp,ManifestStamp; }
        private bool Resolve(string key,out string path) {
            path=BundlePath(key); string manifestPath=path+".manifest";
            try {
                var bundle=new FileInfo(path); var manifestInfo=new FileInfo(manifestPath);
                // Manifests over 4096 bytes are refused before they are read.
                if(!bundle.Exists||!manifestInfo.Exists||manifestInfo.Length>4096) return false;
                Validated old;
                // Fast path: when the length and both timestamps equal the stored record, the
                // SHA-256 pass is skipped.
                if(validated.TryGetValue(key,out old)&&old.Length==bundle.Length&&old.Stamp==bundle.LastWriteTimeUtc.Ticks&&old.ManifestStamp==manifestInfo.LastWriteTimeUtc.Ticks) return true;
                string[] manifest=File.ReadAllLines(manifestPath);
                long size;
                // Every line must match: the tag, this store's Engine, the key, a plain decimal
                // size equal to the bundle length, and a 64-character digest equal to a fresh
                // hash. NumberStyles.None rejects signs and spaces, and the digest comparison is
                // case-sensitive.
                if(manifest.Length!=5 || manifest[0]!="RALNOTRA-DLC-LZ4-v1" || manifest[1]!=Engine || manifest[2]!=key || !long.TryParse(manifest[3], NumberStyles.None, CultureInfo.InvariantCulture, out size) || size!=bundle.Length || manifest[4].Length!=64 || HashFile(path)!=manifest[4]) return false;
                validated[key]=new Validated { Length=bundle.Length, Stamp=bundle.LastWriteTimeUtc.Ticks, ManifestStamp=manifestInfo.LastWriteTimeUtc.Ticks };
                return true;
            } catch(IOException) { return false; } catch(UnauthorizedAccessException) { return false; }
        }
        public void Commit(string key,string temporary) {
            // Called only for its key check, so a malformed key throws before any file is touched.
            BundlePath(key);
            // The staging file must sit directly in Root, compared case-insensitively with
            // trailing separators ignored, so the later move or replace stays within that
            // directory.
            if(!string.Equals((Path.GetDirectoryName(Path.GetFullPath(temporary))??"").TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),Root.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Cache staging path escaped root.");
            // Keep the cache gate held across the replacement, manifest write, and in-memory validation state update.
            string hash=HashFile(temporary); long size=new FileInfo(temporary).Length; lock(gate) CommitLocked(key,temporary,hash,size);
        }
        private void CommitLocked(string key,string temporary,string sum,long size) {
            string path=BundlePath(key); Directory.CreateDirectory(Root);
            // File.Replace overwrites an existing bundle, and File.Move is used only when none
            // exists; either way the staged path is gone afterward.
            if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
            // A fresh GUID suffix keeps each commit's temporary manifest name distinct.
            string manifestTmp=path+".manifest-"+Guid.NewGuid().ToString("N");
            try {
                File.WriteAllLines(manifestTmp,new[]{"RALNOTRA-DLC-LZ4-v1",Engine,key,size.ToString(CultureInfo.InvariantCulture),sum});
                // The manifest is swapped in after the bundle, so until this line a reader pairs
                // the new bundle with the old manifest, which Resolve rejects unless its size and
                // digest still match.
                if(File.Exists(path+".manifest")) File.Replace(manifestTmp,path+".manifest",null); else File.Move(manifestTmp,path+".manifest");
            } finally { if(File.Exists(manifestTmp)) File.Delete(manifestTmp); }
            // Records the on-disk timestamps after both moves so the next Resolve takes the fast
            // path without rehashing.
            validated[key]=new Validated { Length=size, Stamp=File.GetLastWriteTimeUtc(path).Ticks, ManifestStamp=File.GetLastWriteTimeUtc(path+".manifest").Ticks };
        }
    }
}
