/*
 * Decides at startup whether the EVE wet-surface and Scatterer horizon shader patches can and
 * should run, loads a native library that applies them, and logs its counters on exit. Awake
 * records a reason for each unavailable feature in static fields that UnavailableReason reads
 * later. It then loads the library only if at least one feature is both available and enabled. The
 * library stays loaded only when its install export returns 0; otherwise it is freed and
 * initializationError is set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Quamevik.Menu
{
    /// <summary>
    /// Installs the optional native shader patches for EVE wet surfaces and the
    /// Scatterer horizon seam; counters are read only at shutdown.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class VisualBugfixes : MonoBehaviour
    {
        private const string WetRecipe = "WetSurfaceSlopeFix.koepatch";
        private const string HorizonRecipe = "AtmosphereHorizonFix.koepatch";
        private static readonly string Directory = Path.Combine(
            StartupOptions.DataDirectory, "VisualBugfixes");
        private static readonly string NativePath = Path.Combine(Directory, "QuamevikVisualBugfixes.bin");
        /// <summary>
        /// Null means no reason is recorded. UnavailableReason falls back from a feature's own
        /// reason to initializationError.
        /// </summary>
        private static string wetUnavailable, horizonUnavailable, initializationError;
        private ReadCounters counters;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int Install(string wet, string horizon);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ReadCounters([Out] long[] values);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the loader's error code.
        /// </summary>
        [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string path, IntPtr reserved, uint flags);
        [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32", ExactSpelling = true)]
        private static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// The key "eve-wet-trees" selects the wet reason and every other key the horizon reason.
        /// If wet passes Check but native setup later fails, this returns the initialization
        /// message.
        /// </summary>
        internal static string UnavailableReason(string key)
        {
            return (key == "eve-wet-trees" ? wetUnavailable : horizonUnavailable) ?? initializationError;
        }

        /// <summary>
        /// Returns null when every requirement passes, otherwise the first failing one in check
        /// order, so a missing mod is reported ahead of a platform mismatch.
        /// </summary>
        private static string Check(string assembly, string mod, string recipe)
        {
            if (!StartupOptions.AssemblyInstalled(assembly)) return "Requires " + mod + ".";
            // The native shader patch supports only Windows x64 with Direct3D 11.
            if (Application.platform != RuntimePlatform.WindowsPlayer ||
                IntPtr.Size != 8 ||
                SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
                return "Requires Windows x64 and Direct3D 11.";
            if (!File.Exists(NativePath) || !File.Exists(Path.Combine(Directory, recipe)))
                return "The QUAMEVIK shader patch is missing.";
            return null;
        }

        private void Awake()
        {
            wetUnavailable = Check("EVEManager", "Environmental Visual Enhancements", WetRecipe);
            // Deferred is checked only after the common checks pass, so their messages take
            // precedence.
            if (wetUnavailable == null && !StartupOptions.AssemblyInstalled("Deferred"))
                wetUnavailable = "Requires Deferred for EVE wet surfaces.";
            horizonUnavailable = Check("Scatterer", "Scatterer", HorizonRecipe);
            bool wet = wetUnavailable == null && StartupOptions.Enabled("eve-wet-trees");
            bool horizon = horizonUnavailable == null && StartupOptions.Enabled("scatterer-horizon-seam");
            // With neither feature usable and enabled, the native library is never loaded.
            if (!wet && !horizon) { StartupOptions.Disarm(this); return; }

            IntPtr module = IntPtr.Zero;
            bool installed = false;
            try
            {
                module = LoadLibraryExW(NativePath, IntPtr.Zero, 0x00001100);
                if (module == IntPtr.Zero)
                    throw new InvalidOperationException("Native loader error " +
                        Marshal.GetLastWin32Error());
                // A missing export yields a zero pointer, on which GetDelegateForFunctionPointer
                // throws. The catch then records the failure, and finally frees the library.
                var install = (Install)Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(module, "InstallQuamevikVisualBugfixes"), typeof(Install));
                var read = (ReadCounters)Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(module, "ReadQuamevikVisualBugfixes"), typeof(ReadCounters));
                // A disabled feature passes null in place of its recipe path. Any nonzero status
                // counts as failure.
                int status = install.Invoke(
                    wet ? Path.Combine(Directory, WetRecipe) : null,
                    horizon ? Path.Combine(Directory, HorizonRecipe) : null);
                if (status != 0)
                    throw new InvalidOperationException("Shader patch setup returned " + status);
                installed = true;
                // Keeping the delegate marks success for OnApplicationQuit, and the library stays
                // loaded so the delegate remains callable.
                counters = read;
                DontDestroyOnLoad(this);
                Debug.Log("[QUAMEVIK Bugfixes] Installed shader checks. Wet Trees=" + wet +
                    ", Horizon Seam=" + horizon);
            }
            catch (Exception error)
            {
                initializationError = "Could not initialize the QUAMEVIK shader patch.";
                Debug.LogWarning("[QUAMEVIK Bugfixes] " + error.Message);
                StartupOptions.Disarm(this);
            }
            finally { if (!installed && module != IntPtr.Zero) FreeLibrary(module); }
        }

        private void OnApplicationQuit()
        {
            // counters is null unless the install succeeded.
            if (counters == null) return;
            // The native reader fills four counters: replacements for wet and horizon, then
            // rejections for wet and horizon.
            var values = new long[4];
            counters.Invoke(values);
            Debug.Log("[QUAMEVIK Bugfixes] Replacements: Wet Trees=" + values[0] + ", Horizon Seam=" +
                values[1] + "; rejected: Wet Trees=" + values[2] + ", Horizon Seam=" + values[3]);
        }
    }
}
