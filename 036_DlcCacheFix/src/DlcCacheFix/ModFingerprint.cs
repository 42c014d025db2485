/*
 * Computes one SHA-256 fingerprint of a game data folder, returned as 64 lowercase hex characters.
 * Files are walked in ordinal path order, and each contributes its slash-separated relative path,
 * its length, and either the SHA-256 of its contents (for the listed small text and library
 * extensions) or its last write time in ticks. Tool-generated caches, logs and temp files are left
 * out, so rewriting them does not change the result. Patch folds this value into the cache store's
 * engine string, so a change to the mod set invalidates every stored manifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DlcCacheFix
{
    public static class ModFingerprint
    {
        static readonly string[] Generated = { "ModuleManager.ConfigCache", "ModuleManager.ConfigSHA", "ModuleManager.Physics", "ModuleManager.TechTree" };
        public static string Compute(string gameData, bool excludeRuntimeCaches = false)
        {
            // Normalizing to exactly one trailing separator lets Substring(root.Length) cut the
            // prefix cleanly: root C:\Game\GameData\ and file C:\Game\GameData\Mod\part.cfg give
            // Mod/part.cfg.
            string root = Path.GetFullPath(gameData).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var sha = SHA256.Create()) using (var stream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write("RALNOTRA-GameData-v2");
                if (Directory.Exists(root))
                    foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                    {
                        string relative = path.Substring(root.Length).Replace('\\', '/');
                        string extension = Path.GetExtension(path);
                        if (excludeRuntimeCaches && string.Equals(extension, ".hash", StringComparison.OrdinalIgnoreCase)) continue;
                        // Relative paths are matched whole, so these names are skipped only when
                        // they sit directly under the root.
                        if (Generated.Any(name => string.Equals(relative, name, StringComparison.OrdinalIgnoreCase)) ||
                            string.Equals(extension, ".log", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                        FileInfo file = new FileInfo(path);
                        writer.Write(relative); writer.Write(file.Length);
                        // Small source/configuration files are hashed by content;
                        // all other files, such as large bundles, by timestamp.
                        if (string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".cfg", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".version", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".xml", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(extension, ".ksp", StringComparison.OrdinalIgnoreCase)) writer.Write(CacheStore.HashFile(path));
                        else writer.Write(file.LastWriteTimeUtc.Ticks);
                    }
                // FlushFinalBlock finalizes the SHA-256 transform; sha.Hash can only be read after
                // it.
                writer.Flush(); stream.FlushFinalBlock();
                return CacheStore.Hex(sha.Hash);
            }
        }
    }
}
