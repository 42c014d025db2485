/*
 * Opens one generation directory under a root that must be named CF-DLC-LZ4-v1 and holds a
 * read-shared handle on its .lease file for the life of the instance. Open checks that the
 * generation name is 64 lowercase hex characters, refuses paths through reparse points, touches
 * the directory's write time and then prunes. Pruning keeps the most recently written other
 * generation. The rest are deleted when they hold only cache-named files and their lease can be
 * taken exclusively. Dispose releases the lease so this generation can be pruned later.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarvoTec {
    /// <summary>Owns one immutable conversion generation while the host is running and prunes only unleased old copies.</summary>
    public sealed class GenerationCache : IDisposable {
        private static readonly Regex GenerationName = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Files allowed in a prunable generation: "&lt;32 hex&gt;.bundle", optionally followed by
        /// ".manifest", ".manifest-&lt;32 hex&gt;" or ".tmp-&lt;32 hex&gt;".
        /// </summary>
        private static readonly Regex CacheFile = new Regex("^[a-f0-9]{32}\\.bundle(?:\\.manifest(?:-[a-f0-9]{32})?|\\.tmp-[a-f0-9]{32})?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Held open with FileShare.Read, which makes another host's exclusive open in Prune fail
        /// while this instance lives.
        /// </summary>
        private readonly FileStream lease;
        public readonly string CurrentDirectory;
        public int RemovedGenerations { get; private set; }
        public long RemovedBytes { get; private set; }
        private GenerationCache(string current, FileStream lease) { CurrentDirectory=current; this.lease=lease; }
        public static GenerationCache Open(string root, string generation) {
            if(!GenerationName.IsMatch(generation??"")) throw new ArgumentException("Invalid DLC cache generation");
            root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            if(Path.GetFileName(root)!="CF-DLC-LZ4-v1") throw new ArgumentException("Unexpected DLC generation root");
            CheckNoLinks(root);
            string current=Path.Combine(root,generation); CheckNoLinks(current); Directory.CreateDirectory(current);
            string leasePath=Path.Combine(current,".lease"); CheckNoLinks(leasePath);
            // OpenOrCreate creates the lease on first use; read access with FileShare.Read lets
            // several hosts lease the same generation at once.
            var lease=new FileStream(leasePath,FileMode.OpenOrCreate,FileAccess.Read,FileShare.Read);
            var cache=new GenerationCache(current,lease);
            // Stamping the directory's write time puts it first in a peer's newest-first ordering;
            // on any failure the lease is released before rethrowing.
            try { Directory.SetLastWriteTimeUtc(current,DateTime.UtcNow); cache.Prune(root,generation); return cache; }
            catch { lease.Dispose(); throw; }
        }
        private void Prune(string root,string current) {
            // Other generations, sorted newest first by directory write time.
            var candidates=new DirectoryInfo(root).GetDirectories().Where(d=>GenerationName.IsMatch(d.Name)&&d.Name!=current).OrderByDescending(d=>d.LastWriteTimeUtc).ToArray();
            // The newest other generation is retained; concurrent peers therefore survive each other.
            foreach(var directory in candidates.Skip(1)) {
                try {
                    // Skips any entry whose resolved path is not directly under root.
                    string full=Path.GetFullPath(directory.FullName); if(!string.Equals(Path.GetDirectoryName(full),root,StringComparison.OrdinalIgnoreCase)) continue;
                    // Generations containing subdirectories are left in place.
                    CheckNoLinks(full); if(directory.GetDirectories().Length!=0) continue;
                    FileInfo[] files=directory.GetFiles();
                    // Any reparse point, or any file besides .lease that is not cache-named, keeps
                    // the whole generation.
                    if(files.Any(f=>(f.Attributes&FileAttributes.ReparsePoint)!=0||(f.Name!=".lease"&&!CacheFile.IsMatch(f.Name)))) continue;
                    string lease=Path.Combine(full,".lease");
                    // FileShare.None throws IOException while any host still holds the lease, and
                    // the catch below turns that into a skip; holding it blocks new leases during
                    // deletion.
                    using(var handle=new FileStream(lease,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
                        foreach(FileInfo file in files) if(file.Name!=".lease") {
                            CheckNoLinks(file.FullName); long size=file.Length; File.Delete(file.FullName); RemovedBytes+=size;
                        }
                    }
                    // The lease is deleted only after its handle closes; the non-recursive
                    // Directory.Delete throws if anything remains, which the catch skips.
                    File.Delete(lease); Directory.Delete(full); RemovedGenerations++;
                } catch(IOException) {
                } catch(UnauthorizedAccessException) {}
            }
        }
        private static void CheckNoLinks(string path) {
            // Walks from the full path up through every parent to the drive root and throws on the
            // first existing element marked as a reparse point; missing elements are passed over.
            for(string item=Path.GetFullPath(path); !string.IsNullOrEmpty(item); item=Path.GetDirectoryName(item)) if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0) throw new IOException("Cache cleanup does not follow links: "+item);
        }
        public void Dispose() { lease.Dispose(); }
    }
}
