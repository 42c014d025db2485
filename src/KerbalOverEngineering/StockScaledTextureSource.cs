/*
 * Reads a byte range from a .assets.resS file under a data root and checks it against a hex
 * SHA-256 digest. Read validates its arguments before any task is created, so bad input throws
 * straight to the caller, while the file I/O runs inside Task.Run. ComputeHash tries the Windows
 * CNG bcrypt SHA-256 and falls back to the managed SHA256 class.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

static class StockScaledTextureSource {
    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string identifier, string implementation, int flags);
    [DllImport("bcrypt.dll", ExactSpelling = true)]
    static extern int BCryptHash(IntPtr algorithm, IntPtr secret, int secretLength, [In] byte[] data, int dataLength, [Out] byte[] digest, int digestLength);
    [DllImport("bcrypt.dll", ExactSpelling = true)]
    static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

    /// <summary>
    /// Rules: name is a bare .assets.resS file name, offset is at least 0, length is 1 to
    /// 67,108,864 bytes, and hash is 64 characters, the hex form of a 32-byte digest.
    /// </summary>
    internal static Task<byte[]> Read(string dataRoot, string name, long offset, int length, string hash, CancellationToken cancellation) {
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || !name.EndsWith(".assets.resS", StringComparison.Ordinal) || offset < 0
            || length <= 0 || length > 64 * 1024 * 1024 || hash == null || hash.Length != 64)
            throw new ArgumentException("Invalid stock texture range");
        return Task.Run(async () => {
            cancellation.ThrowIfCancellationRequested();
            using (FileStream stream = new FileStream(Path.Combine(dataRoot, name), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous)) {
                // Subtracting avoids forming offset + length; e.g. a 1000-byte file with length
                // 200 allows offsets up to 800.
                if (offset > stream.Length - length) throw new EndOfStreamException(name);
                stream.Position = offset;
                byte[] payload = new byte[length];
                // ReadAsync may return fewer bytes than asked, so the loop continues until the
                // payload is full; a zero-byte read means the file ended early.
                for (int total = 0; total != length; ) {
                    int read = await stream.ReadAsync(payload, total, length - total, cancellation).ConfigureAwait(false);
                    if (read == 0) throw new EndOfStreamException(name);
                    total += read;
                }
                // BitConverter gives "AB-CD-..."; removing the dashes leaves 64 uppercase hex
                // characters, and the comparison ignores case.
                string actual = BitConverter.ToString(ComputeHash(payload)).Replace("-", "");
                if (!string.Equals(hash, actual, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Stock texture digest mismatch in " + name);
                // Checked again after hashing so a cancelled read never returns its payload.
                cancellation.ThrowIfCancellationRequested();
                return payload;
            }
        }, cancellation);
    }

    /// <summary>
    /// On Windows NT, a status of 0 from both bcrypt calls returns the CNG digest, and the provider
    /// is closed in finally. A nonzero status, a missing DLL or a missing entry point falls through
    /// to the managed SHA256, and both paths return 32 bytes.
    /// </summary>
    internal static byte[] ComputeHash(byte[] payload) {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            try {
                IntPtr algorithm;
                if (BCryptOpenAlgorithmProvider(out algorithm, "SHA256", null, 0) == 0) {
                    try {
                        byte[] digest = new byte[32];
                        if (BCryptHash(algorithm, IntPtr.Zero, 0, payload, payload.Length, digest, digest.Length) == 0) return digest;
                    } finally {
                        BCryptCloseAlgorithmProvider(algorithm, 0);
                    }
                }
            } catch (EntryPointNotFoundException) {
            } catch (DllNotFoundException) {
            }
        }
        using (SHA256 sha = SHA256.Create())
            return sha.ComputeHash(payload);
    }
}
