/*
 * Loads an embedded native block encoder into the game process at startup and later logs its
 * counters. Bootstrap runs once at startup, passes two option checks and calls Pipeline.Apply.
 * Apply checks UnityPlayer.dll against a fixed hash, caches the embedded image under its own hash,
 * loads it and checks its exports. Report reads the kept counters export after the game database
 * loads and again at quit, and any setup exception disables the addon.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;

namespace NativeTextureFix
{
    public static class Pipeline
    {
        private const string UnitySha = "e661981f033e2f1d32db6e44d43c0e0c1783b4cb3115caf393e7722673473317";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Probe();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Initialize(int mode);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Counters([Out] long[] values);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// This is set only after every check in Apply passes; a non-null value lets Report run.
        /// </summary>
        private static Counters read;
        public static long Calls, ParallelCalls, Mismatches, Rejected;
        public static double SerialSeconds, ParallelSeconds;

        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        public static bool Apply()
        {
            // Later calls return at once after a successful load. A failed attempt throws before
            // read is set, so the next call starts over.
            if (read != null) return true;
            string explicitMode = Environment.GetEnvironmentVariable("RALNOTRA_NATIVE_TEXTURE_MODE");
            // Any non-empty value other than 0 skips loading and returns false, and Bootstrap then
            // removes itself without logging an error.
            if (!string.IsNullOrEmpty(explicitMode) && explicitMode != "0")
            {
                Debug.Log("[NativeTextureFix] Explicit diagnostic encoder mode overrides production initialization");
                return false;
            }
            string root = KSPUtil.ApplicationRootPath;
            string unity;
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(Path.Combine(root, "UnityPlayer.dll")))
                unity = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (unity != UnitySha) throw new NotSupportedException("Unsupported Unity native image");
            byte[] image;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("encoder.bin"))
            using (MemoryStream buffer = new MemoryStream())
            {
                if (stream == null) throw new InvalidDataException("Missing embedded encoder");
                stream.CopyTo(buffer); image = buffer.ToArray();
            }
            string sha256 = Hash(image);
            string cache = Path.Combine(root, "KerbalOverEngineering-cache/native-encoder");
            Directory.CreateDirectory(cache);
            string path = Path.Combine(cache, sha256 + ".bin");
            // The cache file is named by its content hash, so an existing file is reused only
            // after rehashing confirms the same bytes.
            if (File.Exists(path))
            {
                if (Hash(File.ReadAllBytes(path)) != sha256) throw new InvalidDataException("Native encoder cache identity mismatch");
            }
            else
            {
                // The image is written to a uniquely named temporary file and then moved, so a
                // partly written image is not loaded from the final name.
                string temporary = path + ".new-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllBytes(temporary, image);
                    // If the move fails because the file already exists, that file is accepted
                    // when its hash matches; otherwise the IOException is rethrown. The finally
                    // block deletes the temporary file when it is still there.
                    try { File.Move(temporary, path); }
                    catch (IOException) { if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != sha256) throw; }
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            IntPtr module = LoadLibraryW(path);
            if (module == IntPtr.Zero) throw new InvalidOperationException("Native encoder load failed: " + Marshal.GetLastWin32Error());
            IntPtr initializePointer = GetProcAddress(module, "Initialize");
            IntPtr counterPointer = GetProcAddress(module, "Counters");
            IntPtr probePointer = GetProcAddress(module, "ProbeEncoder");
            if (initializePointer == IntPtr.Zero || counterPointer == IntPtr.Zero || probePointer == IntPtr.Zero) throw new MissingMethodException("Native encoder exports unavailable");
            Probe probe = (Probe)Marshal.GetDelegateForFunctionPointer(probePointer, typeof(Probe));
            // The probe must return exactly 1; any other result stops loading before Initialize
            // runs.
            if (probe() != 1) throw new NotSupportedException("Native encoder not found uniquely in executable Unity sections");
            Initialize initialize = (Initialize)Marshal.GetDelegateForFunctionPointer(initializePointer, typeof(Initialize));
            int result = initialize(3);
            // Initialize is called with mode 3. A result of zero or below is a rejection, and a
            // positive result is logged as the logical processor count.
            if (result <= 0) throw new InvalidOperationException("Native encoder guard rejected: " + result);
            read = (Counters)Marshal.GetDelegateForFunctionPointer(counterPointer, typeof(Counters));
            Debug.Log("[NativeTextureFix] Loaded 1.0.0: original Unity block encoder; logicalProcessors=" + result + "; mode=3");
            return true;
        }

        public static void Report()
        {
            if (read == null) return;
            // The native side fills a nine-slot array. The seconds values are slots 5 and 6 each
            // divided by slot 7 in double arithmetic, so a zero in slot 7 gives infinity or NaN
            // rather than an exception.
            long[] raw = new long[9];
            read(raw);
            Calls = raw[0]; ParallelCalls = raw[1]; Mismatches = raw[3]; Rejected = raw[8];
            SerialSeconds = (double)raw[5] / raw[7];
            ParallelSeconds = (double)raw[6] / raw[7];
            Debug.Log("[NativeTextureFix] Counters: calls=" + Calls + "; parallel=" + ParallelCalls + "; mismatches=" + Mismatches + "; rejected=" + Rejected + "; parallelSeconds=" + ParallelSeconds.ToString("F6", CultureInfo.InvariantCulture));
        }
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class Bootstrap : MonoBehaviour
    {
        public void Awake()
        {
            // When loading is disabled, StartupOptions disarms the addon instead of it being
            // destroyed here.
            if (!Quamevik.Menu.StartupOptions.Enabled("loading")) { Quamevik.Menu.StartupOptions.Disarm(this); return; }
            if (!KerbalOverEngineering.Options.Settings.Enabled("Stock.NativeTextureEncoder")) { Destroy(this); return; }
            try
            {
                if (!Pipeline.Apply()) { Destroy(this); return; }
                DontDestroyOnLoad(gameObject);
                GameEvents.OnGameDatabaseLoaded.Add(Loaded);
            }
            catch (Exception error)
            {
                Debug.LogError("[NativeTextureFix] Disabled: " + error.Message);
                Destroy(this);
            }
        }

        /// <summary>
        /// The handler is removed after the first report, so later database loads do not log again.
        /// </summary>
        public void Loaded() { Pipeline.Report(); GameEvents.OnGameDatabaseLoaded.Remove(Loaded); }
        public void OnApplicationQuit() { Pipeline.Report(); }
    }
}
