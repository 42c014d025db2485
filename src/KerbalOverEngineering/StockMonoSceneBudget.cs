/*
 * Swaps a value inside the Mono runtime for the length of each flight scene load. It runs only on
 * 64-bit Windows players when the "loading" option is on and the environment switch is not "0". It
 * also requires the runtime DLL's SHA-256 to match a fixed hash. It then resolves a setter
 * function and a 64-bit value at fixed offsets from the loaded module. A flight load request
 * switches the value from 3 to 8, and flight ready, any other scene request, or destruction
 * switches it back to 3.
 */
using System;

using System.Diagnostics;

using System.IO;

using System.Runtime.InteropServices;

using System.Security.Cryptography;

using Quamevik.Menu;

using UnityEngine;

using Debug = UnityEngine.Debug;



// Reviewed Mono GC ratio distinguishes two stock profiles across scene changes.

[KSPAddon(KSPAddon.Startup.Instantly, true)]

public sealed class StockMonoSceneBudget : MonoBehaviour {

    private const string RuntimeName = "mono-2.0-bdwgc.dll";

    private const string RuntimeSha256 = "977671a334897e26f28330e6a74932dd125b9cde25dc4d8776df706824fa0fbf";

    /// <summary>
    /// Both offsets are relative to the loaded module's base and only point at the intended code
    /// and data for the runtime whose hash matches.
    /// </summary>
    private const int SetBudgetRva = 0x3151f8;

    private const int BudgetRva = 0x496d58;

    private const long StockDivisor = 3;

    private const long LoadDivisor = 8;

    private const string LogPrefix = "[QUAMEVIK Mono Load] ";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]

    private static extern IntPtr GetModuleHandleW(string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]

    private delegate void SetGcBudget(long divisor);



    /// <summary>
    /// write is non-null only once Awake has resolved the setter; OnDestroy uses this to tell
    /// whether handlers may be registered.
    /// </summary>
    private SetGcBudget write;

    private IntPtr budget;

    /// <summary>
    /// loading is set only after a read-back confirms the load value, so restoring never runs
    /// without a confirmed change.
    /// </summary>
    private bool loading;

    private int transitions;



    private void Awake() {

        if (!StartupOptions.Enabled("loading")) { StartupOptions.Disarm(this); return; }

        if (Application.platform != RuntimePlatform.WindowsPlayer || IntPtr.Size != 8 ||

            Environment.GetEnvironmentVariable("QUAMEVIK_MONO_SCENE_BUDGET") == "0") {

            Destroy(this);

            return;

        }

        try {

            string path = Path.Combine(KSPUtil.ApplicationRootPath,

                "MonoBleedingEdge/EmbedRuntime", RuntimeName);

            using (FileStream stream = File.OpenRead(path))

            using (SHA256 sha = SHA256.Create()) {

                // BitConverter gives dash-separated uppercase hex, so dashes are removed and the
                // text lowercased before comparing with the stored hash.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")

                    .ToLowerInvariant();

                if (actual != RuntimeSha256) throw new NotSupportedException("Unreviewed Mono runtime");

            }

            // This only looks up a module that is already loaded; it returns zero rather than
            // loading the DLL.
            IntPtr module = GetModuleHandleW(RuntimeName);

            if (module == IntPtr.Zero) throw new InvalidOperationException("Mono module unavailable");

            budget = IntPtr.Add(module, BudgetRva);

            write = (SetGcBudget)Marshal.GetDelegateForFunctionPointer(

                IntPtr.Add(module, SetBudgetRva), typeof(SetGcBudget));

            GameEvents.onGameSceneLoadRequested.Add(SceneRequested);

            GameEvents.onFlightReady.Add(FlightReady);

            // Keeping the object alive across scenes lets the same instance see both the load
            // request and the following flight ready event.
            DontDestroyOnLoad(gameObject);

        } catch (Exception e) {

            Debug.LogWarning(LogPrefix + e.Message);

            Destroy(this);

        }

    }



    private void SceneRequested(GameScenes scene) {

        // Any non-flight request ends a pending load window, restoring 3 if a switch was made.
        if (scene != GameScenes.FLIGHT) { FlightReady(); return; }

        // The switch happens only if the value is still exactly 3, so a value that differs is left
        // untouched.
        if (loading || Marshal.ReadInt64(budget) != StockDivisor) return;

        write(LoadDivisor);

        loading = Marshal.ReadInt64(budget) == LoadDivisor;

    }



    private void FlightReady() {

        if (!loading) return;

        write(StockDivisor);

        loading = false;

        // transitions counts completed load windows, and the log shows the value read back after
        // restoring.
        Debug.Log(LogPrefix + "load=" + (++transitions) +

            " flight_divisor=" + Marshal.ReadInt64(budget));

    }



    private void OnDestroy() {

        if (write == null) return;

        GameEvents.onGameSceneLoadRequested.Remove(SceneRequested);

        GameEvents.onFlightReady.Remove(FlightReady);

        // If the component is destroyed mid-load, this restores 3; otherwise it does nothing.
        FlightReady();

    }

}
