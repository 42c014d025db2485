/*
 * Copies the native files embedded in an assembly into a cache directory under the game root and
 * returns that directory. The directory is named by the lowercase hex SHA-256 of the embedded
 * native.manifest resource, so the same manifest reuses the same directory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace KerbalOverEngineering.Options {
    public static class NativeAssets {
        public static string Extract(Assembly assembly) {
            string cache; using(SHA256 sha=SHA256.Create()) {
                byte[] manifest; using(Stream m=assembly.GetManifestResourceStream("native.manifest")) using(MemoryStream memory=new MemoryStream()) { m.CopyTo(memory); manifest=memory.ToArray(); }
                cache=Path.Combine(Path.GetFullPath(KSPUtil.ApplicationRootPath), "KerbalOverEngineering-cache/native/"+BitConverter.ToString(sha.ComputeHash(manifest)).Replace("-","").ToLowerInvariant());
            }
            Directory.CreateDirectory(cache);
            foreach(string name in assembly.GetManifestResourceNames()) {
                if(!name.StartsWith("native.file.",StringComparison.Ordinal)) continue;
                // A resource named native.file.shadow.dll becomes the file shadow.dll. A name
                // whose file-name part differs from the whole name, such as one carrying a
                // directory, is refused, so each file lands directly in the cache directory.
                string file=name.Substring("native.file.".Length); if(Path.GetFileName(file)!=file) throw new InvalidDataException("Unsafe native asset name");
                byte[] bytes; using(Stream input=assembly.GetManifestResourceStream(name)) using(MemoryStream buffer=new MemoryStream()) { input.CopyTo(buffer); bytes=buffer.ToArray(); }
                string destination=Path.Combine(cache,file);
                if(!File.Exists(destination) || !Equal(File.ReadAllBytes(destination),bytes)) {
                    // A file is rewritten only when it is missing or its content differs. It is
                    // written first to a uniquely named temporary file and then moved or replaced
                    // into place, and the finally block deletes that temporary file if it remains.
                    string temp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
                    try { File.WriteAllBytes(temp,bytes); if(File.Exists(destination)) File.Replace(temp,destination,null); else File.Move(temp,destination); }
                    finally { if(File.Exists(temp)) File.Delete(temp); }
                }
            }
            return cache;
        }
        /// <summary>
        /// Different lengths return false at once; equal lengths fall back to comparing SHA-256
        /// digests.
        /// </summary>
        private static bool Equal(byte[] a,byte[] b) { if(a.Length!=b.Length) return false; using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(a))==BitConverter.ToString(sha.ComputeHash(b)); }
    }
}
