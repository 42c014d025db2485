/*
 * Loads a native module from the folder that holds this assembly and binds its exported functions
 * to static delegates, which the other public methods call. Install must succeed before any other
 * call, since those methods go through the delegates it sets. A capture runs from StartCapture to
 * StopCapture: it stores the output path and switches validation on, then switches it off, writes
 * the comparison and mismatch counts, and throws if the run was not clean.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

public static class VertexBindingsFeature {
    static Toggle enable;
    static Proof validate;
    static Count applications, comparisons, mismatches;
    static string proof;

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32.dll", CharSet=CharSet.Ansi, ExactSpelling=true)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);

    public static string Install() {
        // Only a 64-bit process on a Direct3D 11 device goes on; otherwise a message is returned
        // and nothing is loaded.
        if (IntPtr.Size != 8 || SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11) return "Requires D3D11 x64";
        var root = Path.GetDirectoryName(typeof(VertexBindingsFeature).Assembly.Location);
        var module = LoadLibrary(Path.Combine(root, "QuamevikVertexBindings.dll"));
        if (module == IntPtr.Zero) return "Vertex binding module could not load";
        // All exports are resolved before Initialize runs, so a missing name throws
        // EntryPointNotFoundException before any native setup.
        var start = Export<Start>(module, "Initialize");
        enable = Export<Toggle>(module, "Enable");
        validate = Export<Proof>(module, "Validate");
        applications = Export<Count>(module, "Applications");
        comparisons = Export<Count>(module, "Comparisons");
        mismatches = Export<Count>(module, "Mismatches");
        var status = start();
        // Zero means success; any other code appears in the text, e.g. 3 gives "Vertex binding
        // setup returned 3".
        return status == 0 ? "Installed" : "Vertex binding setup returned " + status;
    }

    public static string Backend() { return "Redundant read-only D3D11 vertex bindings with context invalidation"; }
    public static long Applications() { return applications(); }
    public static long[] ReadCounters() { return new long[4]; }
    public static void SetEnabled(bool value) { int status = enable(value ? 1 : 0); if (status != 0) throw new InvalidOperationException("Vertex binding activation failed: " + status); }

    public static void StartCapture(string path) {
        proof = path;
        validate(1);
    }

    public static void StopCapture() {
        validate(0);
        long checks = comparisons(), misses = mismatches();
        // The counts are written before the check, so a failed capture still leaves its numbers on
        // disk.
        File.WriteAllText(proof, "identical_checked" + "\t" + "mismatches" + "\n" + checks + "\t" + misses + "\n");
        // Zero comparisons also fails, so a capture that checked nothing cannot pass.
        if (checks == 0 || misses != 0) throw new InvalidOperationException("D3D11 vertex bindings did not reproduce live state");
    }

    /// <summary>
    /// Wraps a named export as delegate type T, whose signature must match the native function.
    /// </summary>
    static T Export<T>(IntPtr module, string name) where T : class {
        var address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }

    delegate int Start();
    delegate int Toggle(int value);
    delegate void Proof(int value);
    delegate long Count();
}
