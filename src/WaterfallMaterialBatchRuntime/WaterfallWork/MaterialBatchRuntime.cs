/*
 * Collects float property writes to Unity materials during Waterfall effect updates and sends them
 * to a native module in batches of up to 32. When batching is off, or the native call does not
 * confirm every write, it falls back to Material.SetFloat. A per-thread Pending batch is created
 * when a flight scene load is requested, and it is flushed and its counters logged on the next
 * scene request or on quit. Callers bracket each effect with BeginEffect and EndEffect.
 * UpdateIntegrator turns batching on only for top-level float integrators, and SetFloat queues
 * writes while it is on. MaterialBatchBridge checks UnityPlayer.dll against a fixed SHA-256, loads
 * the native module beside this assembly, and reads native material pointers through a non-public
 * Unity method.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WaterfallWork
{
    public sealed class MaterialBatchRuntime : UnityEngine.MonoBehaviour
    {
        private const string LogPrefix = "[QUAMEVIK Waterfall Material Batch] ";
        /// <summary>
        /// Read once when the type is initialized; WaterfallMaterialLifetime checks it before
        /// tracking any materials.
        /// </summary>
        internal static readonly bool EffectsEnabled = Quamevik.Menu.StartupOptions.Enabled("waterfall-effects");

        /// <summary>
        /// Holds queued writes in two parallel arrays: slot i of rows and slot i of roots describe
        /// the same write, and count is how many slots are filled.
        /// </summary>
        private sealed class Pending
        {
            private const int Capacity = 32;
            private readonly MaterialBatchBridge bridge;
            private readonly NativeMaterialWrite[] rows = new NativeMaterialWrite[Capacity];
            private readonly UnityEngine.Material[] roots = new UnityEngine.Material[Capacity];
            private readonly bool useNativeSingleton;

            internal int Depth;
            internal int WritesBatched;
            internal int Batches;
            internal int Singles;
            internal int LargestBatch;
            internal int NativeSingles;
            internal bool AllowBatch;
            private int count;

            internal Pending(MaterialBatchBridge binding, bool useNativeSingleton)
            {
                bridge = binding;
                this.useNativeSingleton = useNativeSingleton;
            }

            /// <summary>
            /// Skips the reflection call when the material matches the last queued one, for example
            /// three writes in a row to material M cost one pointer lookup and two copies of
            /// Target.
            /// </summary>
            internal NativeMaterialWrite MakeWrite(UnityEngine.Material material,
                int property, float value)
            {
                int last = count - 1;
                if (last >= 0 && ReferenceEquals(roots[last], material))
                    return new NativeMaterialWrite
                    {
                        Target = rows[last].Target,
                        Property = property,
                        Value = value
                    };
                return bridge.MakeWrite(material, property, value);
            }

            internal void Append(UnityEngine.Material material,
                NativeMaterialWrite row)
            {
                // A full queue is sent before the new row is stored, so the 33rd write starts a
                // fresh batch.
                if (count == Capacity) Flush();
                roots[count] = material;
                rows[count] = row;
                count++;
            }

            internal unsafe void Flush()
            {
                int writes = count;
                if (writes == 0) return;
                // The count is reset before the native call, so an exception cannot leave the same
                // rows queued for a second send.
                count = 0;
                try
                {
                    bool native = false;
                    // A lone write goes native only when useNativeSingleton is set; SceneRequested
                    // passes false, so a single write uses SetFloat.
                    if (writes > 1 || useNativeSingleton)
                        fixed (NativeMaterialWrite* first = rows)
                            native = bridge.Write(first, writes);
                    if (native)
                    {
                        if (writes == 1)
                        {
                            Singles++;
                            NativeSingles++;
                            return;
                        }
                        WritesBatched += writes;
                        Batches++;
                        LargestBatch = System.Math.Max(LargestBatch, writes);
                        return;
                    }
                    // Reached when the bridge reports fewer rows applied than sent; every queued
                    // write is replayed in order, so a later write to the same property still
                    // wins.
                    for (int index = 0; index < writes; index++)
                        roots[index].SetFloat(rows[index].Property, rows[index].Value);
                    Singles += writes;
                }
                finally
                {
                    // Clears only the used slots so the array stops referencing materials after
                    // the flush.
                    Array.Clear(roots, 0, writes);
                }
            }
        }

        /// <summary>
        /// Each Pending captures this value when it is created, so BindNativeBridge has to run
        /// before the first flight scene request.
        /// </summary>
        private static MaterialBatchBridge bridge;

        /// <summary>
        /// Only the thread that handled the scene request sees the batch; on other threads it is
        /// null and writes go straight to the material.
        /// </summary>
        [ThreadStatic]
        private static Pending current;

        internal static void BindNativeBridge()
        {
            if (bridge == null) bridge = new MaterialBatchBridge();
        }

        /// <summary>
        /// The object survives scene loads, so the scene and quit callbacks stay registered for the
        /// whole session.
        /// </summary>
        internal static void BindSceneLifecycle()
        {
            var owner = new UnityEngine.GameObject("RALNOTRA Waterfall");
            UnityEngine.Object.DontDestroyOnLoad(owner);
            var runtime = owner.AddComponent<MaterialBatchRuntime>();
            GameEvents.onGameSceneLoadRequested.Add(runtime.SceneRequested);
            UnityEngine.Application.quitting += runtime.Quit;
        }

        private void SceneRequested(GameScenes scene)
        {
            // The previous batch is flushed and reported on every scene request, and a new one is
            // created only for flight.
            CloseBatch();
            if (scene != GameScenes.FLIGHT) return;
            current = new Pending(bridge, false);
            UnityEngine.Debug.Log(LogPrefix + "activated");
        }

        private static void CloseBatch()
        {
            // The static is cleared first, so calls made during the final flush take the unbatched
            // path.
            Pending state = current;
            current = null;
            if (state == null) return;
            state.Flush();
            Report(state);
        }

        /// <summary>
        /// Unsubscribes, flushes the last batch, then frees the native module.
        /// </summary>
        private void Quit()
        {
            GameEvents.onGameSceneLoadRequested.Remove(SceneRequested);
            UnityEngine.Application.quitting -= Quit;
            CloseBatch();
            bridge.Dispose();
            bridge = null;
        }

        private static void Report(Pending state)
        {
            UnityEngine.Debug.LogFormat(
                LogPrefix + "writes={0} batches={1} single_writes={2} max_batch={3} native_single_writes={4}",
                state.WritesBatched, state.Batches, state.Singles, state.LargestBatch,
                state.NativeSingles);
        }

        public static void BeginEffect()
        {
            Pending state = current;
            if (state == null) return;
            // A nested effect first sends the outer effect's queued writes, which keeps writes in
            // program order.
            if (state.Depth != 0) state.Flush();
            state.Depth++;
            // Batching stays off until UpdateIntegrator approves the integrator.
            state.AllowBatch = false;
        }

        public static void EndEffect()
        {
            Pending state = current;
            if (state == null) return;
            try
            {
                state.Flush();
            }
            finally
            {
                // Depth is restored even if the flush throws.
                state.Depth--;
                state.AllowBatch = false;
            }
        }

        public static void UpdateIntegrator(Waterfall.EffectIntegrator integrator)
        {
            Pending state = current;
            if (state != null && state.Depth == 1)
            {
                // Only an exact EffectFloatIntegrator at depth 1 may batch; subclasses and other
                // integrators flush first so their writes land after earlier queued ones.
                state.AllowBatch = integrator != null &&
                                   integrator.GetType() == typeof(Waterfall.EffectFloatIntegrator);
                if (!state.AllowBatch) state.Flush();
            }
            integrator.Update();
        }

        public static void SetRendererEnabled(UnityEngine.Renderer renderer, bool enabled)
        {
            Pending state = current;
            if (state == null)
            {
                renderer.enabled = enabled;
                return;
            }
            // Queued writes are applied before the renderer changes state, and batching is paused
            // during the assignment, then restored.
            state.Flush();
            bool allow = state.AllowBatch;
            state.AllowBatch = false;
            try
            {
                renderer.enabled = enabled;
            }
            finally
            {
                state.AllowBatch = allow;
            }
        }

        public static void SetFloat(UnityEngine.Material material, int property, float value)
        {
            Pending state = current;
            // With no batch, batching off or a null reference, any queued writes are flushed
            // first, then the value is set directly.
            if (state == null || !state.AllowBatch ||
                ReferenceEquals(material, null))
            {
                if (state != null) state.Flush();
                material.SetFloat(property, value);
                return;
            }
            NativeMaterialWrite row = state.MakeWrite(material, property, value);
            // A zero pointer means there is no native object to target, so the write is done
            // directly.
            if (row.Target == IntPtr.Zero)
            {
                state.Flush();
                material.SetFloat(property, value);
                return;
            }
            state.Append(material, row);
        }
    }

    /// <summary>
    /// Loads the native batching module and exposes the pointer lookup and the batch call to
    /// Pending.
    /// </summary>
    internal sealed class MaterialBatchBridge : IDisposable
    {
        /// <summary>
        /// Compared with BitConverter.ToString output minus dashes, which is uppercase hex.
        /// </summary>
        private const string PlayerHash =
            "E661981F033E2F1D32DB6E44D43C0E0C1783B4CB3115CAF393E7722673473317";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Bind();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int ApplyBatch(NativeMaterialWrite* writes, int count);

        private readonly Func<UnityEngine.Object, IntPtr> getPtr;
        private readonly ApplyBatch apply;
        private IntPtr module;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr module);

        internal MaterialBatchBridge()
        {
            string player = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "UnityPlayer.dll");
            // The player binary is hashed before anything is loaded; a mismatch throws and the
            // module is never loaded.
            using (FileStream stream = File.OpenRead(player))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") != PlayerHash)
                    throw new InvalidOperationException(
                        "UnityPlayer.dll does not match the native batch ABI");
            string folder = Path.GetDirectoryName(typeof(MaterialBatchBridge).Assembly.Location);
            string binary = Path.Combine(folder, "WaterfallMaterialBatch.bin");

            // Bound as an open-instance delegate, so getPtr(obj) invokes the non-public method on
            // obj.
            MethodInfo cached = typeof(UnityEngine.Object).GetMethod("GetCachedPtr",
                BindingFlags.Instance | BindingFlags.NonPublic);
            getPtr = (Func<UnityEngine.Object, IntPtr>)Delegate.CreateDelegate(
                typeof(Func<UnityEngine.Object, IntPtr>), cached);

            module = LoadLibrary(binary);
            if (module == IntPtr.Zero)
                throw new InvalidOperationException("Unable to load isolated material batch: " +
                    Marshal.GetLastWin32Error());
            try
            {
                var bind = (Bind)Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(module, "BindWaterfallMaterialBatch"), typeof(Bind));
                // The module's bind entry must return 1 before the batch entry is taken.
                if (bind() != 1)
                    throw new InvalidOperationException(
                        "Unity material setter ABI was not recognized");
                apply = (ApplyBatch)Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(module, "WriteWaterfallMaterialBatch"), typeof(ApplyBatch));
            }
            catch
            {
                // Frees the loaded module before rethrowing.
                Dispose();
                throw;
            }
        }

        internal NativeMaterialWrite MakeWrite(UnityEngine.Material target, int property,
            float value)
        {
            return new NativeMaterialWrite
            {
                Target = getPtr(target),
                Property = property,
                Value = value
            };
        }

        internal unsafe bool Write(NativeMaterialWrite* rows, int count)
        {
            // True only when the native call reports exactly count rows applied.
            return apply(rows, count) == count;
        }

        public void Dispose()
        {
            // Repeated calls do nothing once the module handle is cleared.
            if (module == IntPtr.Zero) return;
            FreeLibrary(module);
            module = IntPtr.Zero;
        }
    }
}
