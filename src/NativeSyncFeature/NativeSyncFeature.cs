/*
 * Loads a native module from this assembly's folder on 64-bit Windows, but only after the game's
 * UnityPlayer.dll matches a fixed SHA-256 hash, then binds three of its exports as delegates.
 * Install must succeed before SetEnabled or Applications are called, because those invoke
 * delegates that only Install assigns.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

public static class NativeSyncFeature
{
    private const string ExpectedUnity = "E661981F033E2F1D32DB6E44D43C0E0C1783B4CB3115CAF393E7722673473317";
    private static Switch enable;
    private static Count calls;
    private static bool inner;

    private delegate int Switch(int value);
    private delegate long Count();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    public static string Install()
    {
        if (IntPtr.Size != 8 || Environment.OSVersion.Platform != PlatformID.Win32NT) return "Unsupported Unity platform";
        using(SHA256 hash = SHA256.Create()) using(FileStream file = File.OpenRead(Path.Combine(KSPUtil.ApplicationRootPath, "UnityPlayer.dll")))
        {
            // BitConverter yields uppercase hex with hyphens ("E6-61-..."), so stripping the
            // hyphens makes it comparable to the constant; the comparison is case-sensitive.
            if(BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "") != ExpectedUnity) return "Unity runtime layout differs from measured binary";
        }
        string folder = Path.GetDirectoryName(typeof(NativeSyncFeature).Assembly.Location);
        IntPtr module = LoadLibrary(Path.Combine(folder, "QuamevikNativeSync.dll"));
        if(module == IntPtr.Zero) return "StockOverEngineering native sync module could not load";
        // Only the exact value "1" selects the inner mode, which sets both the flag passed to
        // Initialize and the text Backend reports.
        inner = Environment.GetEnvironmentVariable("QUAMEVIK_SYNC_INNER") == "1";
        Switch initialize = Export<Switch>(module, "Initialize");
        enable = Export<Switch>(module, "Enable");
        calls = Export<Count>(module, "Applications");
        // A nonzero native result comes back as a message rather than an exception, and enable and
        // calls stay bound.
        int result = initialize(inner ? 1 : 0);
        return result == 0 ? "Installed" : "Native sync hook returned " + result;
    }

    public static string Backend()
    {
        return inner ? "Empty dispatch drain" : "Main-thread empty SyncTransforms";
    }

    public static long Applications()
    {
        return calls();
    }

    public static long[] ReadCounters()
    {
        return new long[4];
    }

    public static void SetEnabled(bool value)
    {
        int result = enable(value ? 1 : 0);
        // Unlike Install, a nonzero native result here is thrown.
        if(result != 0) throw new InvalidOperationException("Native sync activation failed: " + result);
    }

    /// <summary>
    /// A missing export throws, so Install can throw after the module has loaded.
    /// </summary>
    private static T Export<T>(IntPtr module, string name) where T:class
    {
        IntPtr p = GetProcAddress(module, name);
        if(p == IntPtr.Zero) throw new EntryPointNotFoundException(name);
        return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }
}
