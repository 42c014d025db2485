/*
 * Reads one byte range from a file in the game's data folder on a thread-pool task and returns it
 * only if its SHA-256 digest matches the expected hex string. Read checks its arguments before any
 * task exists, so bad arguments throw straight to the caller. The task opens the file, checks that
 * the range fits, fills the buffer with repeated reads and hashes it through ComputeHash.
 * ComputeHash tries Windows CNG through bcrypt.dll and falls back to managed SHA256 when that path
 * is unavailable or fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Reads one immutable stock byte range and verifies its complete digest before upload.</summary>
internal static class StockScaledTextureSource
{
    /// <summary>
    /// Each of these CNG calls returns an NTSTATUS, and ComputeHash treats only zero as success.
    /// </summary>
    [DllImport("bcrypt.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string identifier, string implementation, int flags);
    /// <summary>
    /// A zero pointer and zero length for the secret make BCryptHash compute a plain hash rather
    /// than an HMAC.
    /// </summary>
    [DllImport("bcrypt.dll", ExactSpelling = true)]
    private static extern int BCryptHash(IntPtr algorithm, IntPtr secret, int secretLength,
        [In] byte[] data, int dataLength, [Out] byte[] digest, int digestLength);
    [DllImport("bcrypt.dll", ExactSpelling = true)] private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

    /// <summary>
    /// Requires a length from 1 byte up to 64 MiB and a 64-character hash, which is the hex form of
    /// the 32-byte digest that ComputeHash returns.
    /// </summary>
    internal static Task<byte[]> Read(string dataRoot, string name, long offset,
        int length, string hash, CancellationToken cancellation)
    {
        // Exact stock file names only: no catalogue value can become a path outside the game's data folder.
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name
            || !name.EndsWith(".assets.resS", StringComparison.Ordinal) || offset < 0 || length <= 0
            || length > 64 * 1024 * 1024 || hash == null || hash.Length != 64)
            throw new ArgumentException("Invalid stock texture range");
        return Task.Run(async () => {
            cancellation.ThrowIfCancellationRequested();
            using (
                FileStream stream = new FileStream(Path.Combine(dataRoot, name), FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.Asynchronous)) {
                // Subtracting instead of adding keeps the check from overflowing. For example,
                // with a 120-byte file and length 50, offsets up to 70 pass and 71 throws.
                if (offset > stream.Length - length) throw new EndOfStreamException(name);
                stream.Position = offset;
                byte[] payload = new byte[length];
                // ReadAsync may return fewer bytes than requested, so the loop continues until the
                // whole buffer is filled.
                for (int read = 0; read < length;) {
                    int count = await stream.ReadAsync(payload, read, length - read, cancellation).ConfigureAwait(false);
                    // A zero count means the file ended early, for example because it shrank after
                    // the length check.
                    if (count == 0) throw new EndOfStreamException(name);
                    read += count;
                }
                // BitConverter gives uppercase pairs such as "AB-CD". Removing the dashes leaves
                // 64 characters, and the case-insensitive comparison also accepts lowercase
                // expected hashes.
                string actual = BitConverter.ToString(ComputeHash(payload)).Replace("-", "");
                if (!string.Equals(hash, actual, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Stock texture digest mismatch in " + name);
                // A caller that cancelled during the read or the hash gets a cancelled task
                // instead of the payload.
                cancellation.ThrowIfCancellationRequested();
                return payload;
            }
        }, cancellation);
    }

    /// <summary>Uses BCrypt on Windows NT platforms (including Wine/Proton); managed SHA-256 otherwise.</summary>
    internal static byte[] ComputeHash(byte[] payload)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            try {
                if (BCryptOpenAlgorithmProvider(out IntPtr algorithm, "SHA256", null, 0) == 0) {
                    try {
                        byte[] digest = new byte[32];
                        // If BCryptHash fails, the finally block still closes the provider and the
                        // managed fallback below computes the digest.
                        if (BCryptHash(algorithm, IntPtr.Zero, 0, payload, payload.Length, digest, digest.Length) == 0) return digest;
                    } finally { BCryptCloseAlgorithmProvider(algorithm, 0); }
                }
            } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
        }
        using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(payload);
    }
}
