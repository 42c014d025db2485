/*
 * Copies native files embedded in the assembly into a cache folder under the game root and returns
 * that folder. The folder is named by the lowercase hex SHA-256 of the native.manifest resource,
 * so a changed manifest gives a new folder. Each resource named native.file.X is written as X, and
 * is skipped when the file on disk already holds the same bytes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace KerbalOverEngineering.Options {
	public static class NativeAssets {
		public static string Extract(Assembly assembly) {
			byte[] manifest;
			string root;
			using (SHA256 hash = SHA256.Create()) {
				using (Stream input = assembly.GetManifestResourceStream("native.manifest")) using (MemoryStream copy = new MemoryStream()) { input.CopyTo(copy); manifest = copy.ToArray(); }
				root = Path.Combine(Path.GetFullPath(KSPUtil.ApplicationRootPath), "KerbalOverEngineering-cache/native/" + BitConverter.ToString(hash.ComputeHash(manifest)).Replace("-", "").ToLowerInvariant());
			}
			Directory.CreateDirectory(root);
			foreach (string name in assembly.GetManifestResourceNames()) {
				if (!name.StartsWith("native.file.", StringComparison.Ordinal)) continue;
				string file = name.Substring("native.file.".Length);
				// Rejects any name with a directory part, so every file lands directly in root.
				if (Path.GetFileName(file) != file) throw new InvalidDataException("Unsafe native asset name");
				byte[] bytes; using (Stream input = assembly.GetManifestResourceStream(name)) using (MemoryStream copy = new MemoryStream()) { input.CopyTo(copy); bytes = copy.ToArray(); }
				string path = Path.Combine(root, file);
				if (File.Exists(path) && Equal(File.ReadAllBytes(path), bytes)) continue;
				// The write goes to a uniquely named temp file, which then replaces or moves onto
				// the target, so the target never holds a partial write. The finally removes the
				// temp file if either step threw.
				string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
				try { File.WriteAllBytes(temporary, bytes); if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); }
				finally { if (File.Exists(temporary)) File.Delete(temporary); }
			}
			return root;
		}
		static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(a)) == BitConverter.ToString(hash.ComputeHash(b)); }
	}
}
