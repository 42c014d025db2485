/*
 * Speeds up the per-renderer reads inside the temporal anti-aliasing update by rewriting its IL so
 * the motion-vector mode and local-to-world matrix come straight from the renderer's native
 * object. Awake runs a series of gates, builds two dynamic readers and checks them against the
 * public getters on a throwaway renderer. It then dry-runs Rewrite and installs it as a
 * transpiler. The readers use native memory only on the thread that ran Awake and when the cached
 * pointer is non-zero; otherwise they call the public getter. All shared state lives in static
 * fields that Awake must fill before Rewrite runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using HarmonyLib;
using Quamevik.Menu;
using UnityEngine;

namespace KerbalOverEngineering {
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal sealed class ScattererNativeMotionMode : MonoBehaviour {
        /// <summary>
        /// Harmony id for this patch; the catch block removes only patches made under this id.
        /// </summary>
        private const string Owner = "ralnotra.scatterer.native-motion-mode";
        /// <summary>
        /// The only other Harmony owner allowed to have already patched the update method; any
        /// other owner makes Awake stop.
        /// </summary>
        private const string MatrixOwner =
            "StockOverEngineering.Scatterer.MotionMatrix";
        /// <summary>
        /// Awake compares the on-disk player library's hash to this value before it uses the fixed
        /// offsets below.
        /// </summary>
        private const string UnityPlayerSha256 =
            "E661981F033E2F1D32DB6E44D43C0E0C1783B4CB3115CAF393E7722673473317";
        /// <summary>
        /// Byte offset from the native renderer pointer to the 32-bit word that the mode reader
        /// shifts and masks.
        /// </summary>
        private const int RendererFlagsOffset = 0x128;
        private const int MotionModeShift = 10;
        /// <summary>
        /// Offset from the loaded player module's base address to the native function that
        /// nativeMatrix is bound to.
        /// </summary>
        private const int MatrixReadRva = 0x6AA460;
        /// <summary>
        /// Set to true only on the thread that runs Awake; on any other thread it reads false, so
        /// both emitted readers call the public getter there.
        /// </summary>
        [ThreadStatic]
        private static bool onUnityThread;
        /// <summary>
        /// Static replacement for the motion-mode getter; Rewrite emits calls to it, so it must be
        /// built before Rewrite runs.
        /// </summary>
        private static DynamicMethod readMode;
        private static MethodInfo original, originalMatrix;
        private static DynamicMethod readMatrix;
        /// <summary>
        /// Delegate bound to the native matrix function; the IL built by MakeMatrixReader loads it
        /// from this field on each call.
        /// </summary>
        private static ReadMatrixInto nativeMatrix;

        private delegate void MatrixReader(
            Renderer renderer,
            out Matrix4x4 matrix);
        /// <summary>
        /// Cdecl delegate for the native matrix function, which fills the matrix through the out
        /// parameter; the emitted reader discards its returned pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr ReadMatrixInto(
            IntPtr renderer,
            out Matrix4x4 matrix);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode,
            ExactSpelling = true)]
        private static extern IntPtr GetModuleHandleW(string name);

        /// <summary>
        /// Runs once at the main menu and destroys itself in finally, whatever the outcome.
        /// </summary>
        private void Awake() {
            Harmony harmony = null;
            try {
                // Requires the startup option, a 64-bit process and the Windows player, because
                // the native offsets are used only under these conditions.
                if (!StartupOptions.Enabled("scatterer-motion-matrices")
                    || IntPtr.Size != 8
                    || Application.platform != RuntimePlatform.WindowsPlayer)
                    return;
                Type temporal =
                    AccessTools.TypeByName("Scatterer.TemporalAntiAliasing");
                if (temporal == null) return;
                MethodInfo owner = AccessTools.DeclaredMethod(temporal,
                    "UpdateVesselRendererMotionModes", Type.EmptyTypes);
                original = AccessTools.PropertyGetter(
                    typeof(Renderer), nameof(Renderer.motionVectorGenerationMode));
                FieldInfo cachedPointer =
                    AccessTools.Field(typeof(UnityEngine.Object), "m_CachedPtr");
                // Requires an internal-call getter with no patches and an instance IntPtr field
                // named m_CachedPtr; the new reader skips the getter on its native path, so any
                // patch on the getter would be bypassed.
                if (owner == null || original == null || cachedPointer == null
                    || cachedPointer.FieldType !=
                        typeof(IntPtr)
                    || cachedPointer.IsStatic
                    || (original.GetMethodImplementationFlags() &
                        MethodImplAttributes.InternalCall) == 0
                    || Harmony.GetPatchInfo(original) != null)
                    return;
                // If another mod has patched the update method, the code we rewrite may differ
                // from the original, so we stop.
                Patches existing = Harmony.GetPatchInfo(owner);
                if (existing != null && existing.Owners.Any(
                    delegate(string item) { return item != MatrixOwner; }))
                    return;
                // Any difference from the hash ends setup before a native pointer is read.
                string player =
                    Path.Combine(KSPUtil.ApplicationRootPath, "UnityPlayer.dll");
                using (FileStream file = File.OpenRead(player))
                using (SHA256 sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(file))
                            .Replace("-", "") != UnityPlayerSha256)
                        return;
                // Must be set before the readers are used, including the self-check in
                // VerifyReader.
                onUnityThread = true;
                readMode = MakeReader(cachedPointer, original);
                originalMatrix = AccessTools.PropertyGetter(
                    typeof(Renderer), nameof(Renderer.localToWorldMatrix));
                IntPtr module = GetModuleHandleW("UnityPlayer.dll");
                if (module == IntPtr.Zero || originalMatrix == null
                    || Harmony.GetPatchInfo(originalMatrix) != null
                    || Marshal.SizeOf(typeof(Matrix4x4)) != 64) return;
                // Turns the module base plus the offset into a callable delegate; the hash check
                // above ties this address to one exact player build.
                nativeMatrix = (ReadMatrixInto)Marshal.GetDelegateForFunctionPointer(
                    IntPtr.Add(module, MatrixReadRva), typeof(ReadMatrixInto));
                readMatrix = MakeMatrixReader(cachedPointer);
                // If either reader disagrees with the public API, we return without patching.
                if (!VerifyReader()) return;
                // Dry run on the unpatched IL: if the mode read is not rewritten we stop here, and
                // a changed matrix site throws into the catch block.
                bool rewrites = Rewrite(PatchProcessor.GetOriginalInstructions(owner))
                    .Any(delegate(CodeInstruction instruction) {
                        return instruction.Calls(readMode);
                    });
                if (!rewrites) return;
                // Priority.Last runs this transpiler after the others, so Rewrite sees their
                // output.
                harmony = new Harmony(Owner);
                harmony.Patch(owner, transpiler: new HarmonyMethod(
                    typeof(ScattererNativeMotionMode), nameof(Rewrite)) {
                        priority = Priority.Last
                    });
                Debug.Log("[RALNOTRA Scatterer] Uses verified native renderer matrix " +
                    "and motion-mode reads.");
            } catch (Exception failure) {
                // Removes a patch that was only partly applied; harmony stays null for failures
                // before patching, so there is nothing to undo then.
                if (harmony != null) harmony.UnpatchAll(Owner);
                Debug.LogWarning("[RALNOTRA Scatterer] Native motion-mode read unavailable: " +
                    failure.Message);
            } finally { Destroy(this); }
        }

        /// <summary>
        /// Builds a static method with the getter's signature plus the renderer as its argument, so
        /// a single call instruction can replace the callvirt in place.
        /// </summary>
        private static DynamicMethod MakeReader(FieldInfo cachedPointer,
                                                MethodInfo getter) {
            var method = new DynamicMethod("ReadMotionMode", getter.ReturnType,
                new[] { getter.DeclaringType }, typeof(ScattererNativeMotionMode).Module, true);
            ILGenerator il = method.GetILGenerator();
            Label publicCall = il.DefineLabel();
            Label zeroPointer = il.DefineLabel();
            il.Emit(OpCodes.Ldsfld, AccessTools.Field(typeof(ScattererNativeMotionMode), nameof(onUnityThread)));
            il.Emit(OpCodes.Brfalse_S, publicCall);
            il.Emit(OpCodes.Ldarg_0);
            // Loads the cached native pointer; Dup keeps a copy for the zero test, and the
            // zeroPointer label pops it.
            il.Emit(OpCodes.Ldfld, cachedPointer);
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Brfalse_S, zeroPointer);
            // Reads the int at pointer+offset, shifts it right and keeps two bits, giving 0 to 3;
            // for example a word of 0x800 gives 0x800 >> 10 = 2, and 2 & 3 = 2.
            il.Emit(OpCodes.Ldc_I4, RendererFlagsOffset);
            il.Emit(OpCodes.Conv_I);
            il.Emit(OpCodes.Add);
            il.Emit(OpCodes.Ldind_I4);
            il.Emit(OpCodes.Ldc_I4_S, (sbyte)MotionModeShift);
            il.Emit(OpCodes.Shr_Un);
            il.Emit(OpCodes.Ldc_I4_3);
            il.Emit(OpCodes.And);
            il.Emit(OpCodes.Ret);
            // Either a null native pointer or another thread reaches the public getter.
            il.MarkLabel(zeroPointer);
            il.Emit(OpCodes.Pop);
            il.MarkLabel(publicCall);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Callvirt, getter);
            il.Emit(OpCodes.Ret);
            return method;
        }

        /// <summary>
        /// Builds (Renderer, ref Matrix4x4) to match the ldloca + call sequence that Rewrite
        /// produces at the matrix site.
        /// </summary>
        private static DynamicMethod MakeMatrixReader(FieldInfo cachedPointer) {
            var method = new DynamicMethod("ReadRendererMatrix", typeof(void),
                new[] { typeof(Renderer), typeof(Matrix4x4).MakeByRefType() },
                typeof(ScattererNativeMotionMode).Module, true);
            ILGenerator il = method.GetILGenerator();
            LocalBuilder pointer = il.DeclareLocal(typeof(IntPtr));
            Label publicCall = il.DefineLabel(), zeroPointer = il.DefineLabel();
            il.Emit(OpCodes.Ldsfld, AccessTools.Field(typeof(ScattererNativeMotionMode),
                nameof(onUnityThread)));
            il.Emit(OpCodes.Brfalse_S, publicCall);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, cachedPointer);
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Brfalse_S, zeroPointer);
            // The pointer goes into a local because the delegate instance must be on the stack
            // before its arguments.
            il.Emit(OpCodes.Stloc, pointer);
            il.Emit(OpCodes.Ldsfld, AccessTools.Field(typeof(ScattererNativeMotionMode),
                nameof(nativeMatrix)));
            il.Emit(OpCodes.Ldloc, pointer);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Callvirt, typeof(ReadMatrixInto).GetMethod(
                nameof(ReadMatrixInto.Invoke)));
            // Drops the IntPtr that the native function returns.
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            il.MarkLabel(zeroPointer);
            il.Emit(OpCodes.Pop);
            // Fallback: stores the getter's result through the byref argument.
            il.MarkLabel(publicCall);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Callvirt, originalMatrix);
            il.Emit(OpCodes.Stobj, typeof(Matrix4x4));
            il.Emit(OpCodes.Ret);
            return method;
        }

        /// <summary>
        /// Compares both readers with the public properties on an inactive probe renderer, and
        /// destroys the probe whatever the result.
        /// </summary>
        private static bool VerifyReader() {
            if (!onUnityThread) return false;
            var read = (Func<Renderer, MotionVectorGenerationMode>)
                readMode.CreateDelegate(typeof(Func<Renderer, MotionVectorGenerationMode>));
            var probe = new GameObject("RALNOTRA motion mode self-check");
            MeshRenderer renderer;
            try {
                probe.SetActive(false);
                renderer = probe.AddComponent<MeshRenderer>();
                // Sets and reads back every enum value, so a wrong offset, shift or mask shows up
                // as a mismatch.
                foreach (MotionVectorGenerationMode mode in
                    Enum.GetValues(typeof(MotionVectorGenerationMode))) {
                    renderer.motionVectorGenerationMode = mode;
                    if (read(renderer) != renderer.motionVectorGenerationMode)
                        return false;
                }
                var matrixRead = (MatrixReader)
                    readMatrix.CreateDelegate(typeof(MatrixReader));
                // An unusual position, rotation and negative scale, so that an identity or partly
                // filled matrix cannot match by chance.
                probe.transform.position = new Vector3(-34.25f, 28.75f, 243.125f);
                probe.transform.rotation = Quaternion.Euler(33f, -9f, 216f);
                probe.transform.localScale = new Vector3(-2.5f, 1.75f, .625f);
                matrixRead(renderer, out Matrix4x4 matrix);
                return SameMatrixBits(matrix,
                    renderer.localToWorldMatrix);
            } finally { UnityEngine.Object.DestroyImmediate(probe); }
        }

        /// <summary>
        /// Compares all 64 bytes as eight longs, so +0 and -0 count as different and NaNs match
        /// only with equal bits; Awake checks the 64-byte size before this runs.
        /// </summary>
        private static unsafe bool SameMatrixBits(Matrix4x4 actual,
                                                  Matrix4x4 expected) {
            long* left = (long*)&actual, right = (long*)&expected;
            for (int i = 0; i < 8; ++i) if (left[i] != right[i]) return false;
            return true;
        }

        /// <summary>
        /// Works on copies, so the dry run in Awake leaves the instruction list it was given
        /// unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = instructions
                .Select(instruction => new CodeInstruction(instruction)).ToList();
            int read = code.FindIndex(instruction =>
                instruction.opcode == OpCodes.Callvirt && instruction.Calls(original));
            // The mode site must be exactly one getter call whose receiver comes from a Renderer
            // field; otherwise the code is returned unchanged and Awake sees no readMode call.
            if (read < 1 || code.Count(instruction => instruction.Calls(original)) != 1
                || code[read - 1].opcode != OpCodes.Ldfld
                || !(code[read - 1].operand is FieldInfo field)
                || field.FieldType != typeof(Renderer))
                return code;
            // Callvirt becomes call with the same stack effect: renderer in, mode out.
            code[read].opcode = OpCodes.Call;
            code[read].operand = readMode;
            int matrix = code.FindIndex(instruction =>
                instruction.opcode == OpCodes.Callvirt &&
                instruction.Calls(originalMatrix));
            // Unlike the mode site, a changed matrix site throws, and the exception goes to the
            // catch block in Awake.
            if (matrix < 1 || matrix + 1 >= code.Count
                || code.Count(instruction => instruction.Calls(originalMatrix)) != 1
                || code[matrix - 1].opcode != OpCodes.Ldfld
                || !(code[matrix - 1].operand is FieldInfo fieldInfo)
                || fieldInfo.FieldType != typeof(Renderer))
                throw new NotSupportedException(
                    "The Scatterer matrix read site changed shape.");
            // The following stloc is reused, so it must carry no labels or exception blocks that
            // would move with it.
            CodeInstruction store = code[matrix + 1];
            if ((store.opcode != OpCodes.Stloc && store.opcode != OpCodes.Stloc_S)
                || !(store.operand is LocalBuilder destination)
                || destination.LocalType != typeof(Matrix4x4)
                || store.labels.Count != 0 || store.blocks.Count != 0)
                throw new NotSupportedException(
                    "The Scatterer matrix destination changed shape.");
            // ldfld renderer; callvirt getter; stloc m becomes ldfld renderer; ldloca m; call
            // readMatrix, which writes straight into the same local.
            code[matrix].opcode = OpCodes.Ldloca;
            code[matrix].operand = destination;
            store.opcode = OpCodes.Call;
            store.operand = readMatrix;
            return code;
        }
    }
}
