/*
 * Produces a 64-character hex SHA-256 fingerprint of a directory tree, so an added, removed,
 * resized or edited file changes the value. Files are visited in ordinal path order, and each
 * contributes its relative path, its length and either a content hash or its last-write ticks.
 * These values are written through a BinaryWriter into a hashing stream whose output is discarded.
 * Generated files, logs, temp files and, when asked, listed runtime caches are left out so that
 * writing them does not alter the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DlcCacheFix {
    public static class ModFingerprint {
        /// <summary>
        /// Compared with the path relative to the root, so these names are skipped only at the top
        /// level.
        /// </summary>
        private static readonly string[] Generated=new[]{"ModuleManager.ConfigCache","ModuleManager.ConfigSHA","ModuleManager.Physics","ModuleManager.TechTree"};
        public static string Compute(string gameData,bool excludeRuntimeCaches=false) {
            // Ending the root with exactly one separator makes the Substring below yield a
            // relative path without a leading slash.
            string root=Path.GetFullPath(gameData).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
            using(var sha=SHA256.Create()) using(var stream=new CryptoStream(Stream.Null,sha,CryptoStreamMode.Write)) using(var writer=new BinaryWriter(stream,Encoding.UTF8)) {
                // A version tag is hashed first, so changing it changes every fingerprint.
                writer.Write("RALNOTRA-GameData-v2");
                if(Directory.Exists(root)) {
                    // Ordinal sorting fixes the visiting order regardless of culture or
                    // enumeration order, so the same tree always hashes the same.
                    foreach(string file in Directory.GetFiles(root,"*",SearchOption.AllDirectories).OrderBy(p=>p,StringComparer.Ordinal)) {
                        // Backslashes become forward slashes so the paths compare against the
                        // slash-separated literals below.
                        string relative=file.Substring(root.Length).Replace('\\','/');
                        // With excludeRuntimeCaches set, everything under the texture cache folder
                        // and the six listed PluginData files are skipped.
                        if(excludeRuntimeCaches && (relative.StartsWith("KSPCommunityFixes/PluginData/TextureCache/",StringComparison.OrdinalIgnoreCase) || (relative.StartsWith("KerbalOverEngineering/PluginData/",StringComparison.OrdinalIgnoreCase) && (relative=="KerbalOverEngineering/PluginData/partset-prune.tsv" || relative=="KerbalOverEngineering/PluginData/commnet.tsv" || relative=="KerbalOverEngineering/PluginData/scene-lifetime.tsv" || relative=="KerbalOverEngineering/PluginData/pqs-pool.tsv" || relative=="KerbalOverEngineering/PluginData/config-storage.tsv" || relative=="KerbalOverEngineering/PluginData/packed-maps.tsv")))) continue;
                        string extension=Path.GetExtension(file);
                        if(excludeRuntimeCaches && string.Equals(extension,".hash",StringComparison.OrdinalIgnoreCase)) continue;
                        if(Generated.Any(name=>string.Equals(relative,name,StringComparison.OrdinalIgnoreCase))) continue;
                        if(string.Equals(extension,".log",StringComparison.OrdinalIgnoreCase) || string.Equals(extension,".tmp",StringComparison.OrdinalIgnoreCase)) continue;
                        FileInfo info=new FileInfo(file);
                        // BinaryWriter length-prefixes each string, so a path and the value after
                        // it cannot run together into a different entry.
                        writer.Write(relative); writer.Write(info.Length);
                        // Only these extensions are read and SHA-256 hashed; every other file is
                        // represented by its length and last-write ticks without being read.
                        if(string.Equals(extension,".dll",StringComparison.OrdinalIgnoreCase) || string.Equals(extension,".cfg",StringComparison.OrdinalIgnoreCase) || string.Equals(extension,".version",StringComparison.OrdinalIgnoreCase) || string.Equals(extension,".xml",StringComparison.OrdinalIgnoreCase) || string.Equals(extension,".json",StringComparison.OrdinalIgnoreCase) || string.Equals(extension,".txt",StringComparison.OrdinalIgnoreCase) || string.Equals(extension,".ksp",StringComparison.OrdinalIgnoreCase)) writer.Write(CacheStore.HashFile(file)); else writer.Write(info.LastWriteTimeUtc.Ticks);
                    }
                }
                // FlushFinalBlock finalizes the hash; sha.Hash is only available after that.
                writer.Flush(); stream.FlushFinalBlock(); return CacheStore.Hex(sha.Hash);
            }
        }
    }
}
