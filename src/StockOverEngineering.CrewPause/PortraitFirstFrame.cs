/*
 * Hooks two Kerbal camera-update methods so that, right after each renders its camera and restores
 * the canvas flag, a Kerbal whose private state is DEAD but whose crew record is not dead is
 * switched to BAILED_OUT and has its camera overlay updated. Attach must run first. It checks both
 * method bodies against an expected instruction pattern, builds delegates for the private state
 * field and the overlay method, and then installs transpilers. Reveal depends on those static
 * delegates, so it only works once Attach has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace StockOverEngineering.CrewPause
{
    internal static class PortraitFirstFrame
    {
        /// <summary>
        /// Read and write the private state field through DynamicMethods that are owned by Kerbal
        /// and skip visibility checks; both are set once in Attach.
        /// </summary>
        private static Func<Kerbal, Kerbal.States> readState;
        private static Action<Kerbal, Kerbal.States> writeState;
        /// <summary>
        /// Open-instance delegate: the Kerbal passed in becomes the instance that
        /// CameraOverlayUpdate runs on.
        /// </summary>
        private delegate void UpdateOverlay(Kerbal actor);
        private static UpdateOverlay updateOverlay;

        /// <summary>
        /// Returns false and installs nothing if a target is missing, if the state field has an
        /// unexpected type, or if either update method already has Harmony patches or lacks the
        /// restore pattern. Returns true once both transpilers are installed.
        /// </summary>
        internal static bool Attach(Harmony harmony)
        {
            var avatar = AccessTools.DeclaredMethod(typeof(Kerbal), "kerbalAvatarUpdate");
            var seat = AccessTools.DeclaredMethod(typeof(Kerbal), "kerbalSeatCamUpdate");
            var overlay = AccessTools.DeclaredMethod(typeof(Kerbal), "CameraOverlayUpdate");
            var state = AccessTools.DeclaredField(typeof(Kerbal), "state");
            // A third-party prefix or postfix makes native IL transpilation
            // unsupported. Refuse to patch rather than corrupting all Kerbals.
            if (overlay == null || state == null || state.FieldType != typeof(Kerbal.States)
                || !CanPatch(avatar, "Render") || !CanPatch(seat, "RenderDontRestore"))
                return false;

            var getter = new DynamicMethod("ReadPortraitState", typeof(Kerbal.States), new[] { typeof(Kerbal) }, typeof(Kerbal), true);
            var il = getter.GetILGenerator();
            // Equivalent to returning actor.state; the setter below is equivalent to actor.state =
            // value.
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, state); il.Emit(OpCodes.Ret);
            readState = (Func<Kerbal, Kerbal.States>)getter.CreateDelegate(typeof(Func<Kerbal, Kerbal.States>));
            var setter = new DynamicMethod("WritePortraitState", typeof(void), new[] { typeof(Kerbal), typeof(Kerbal.States) }, typeof(Kerbal), true);
            il = setter.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stfld, state); il.Emit(OpCodes.Ret);
            writeState = (Action<Kerbal, Kerbal.States>)setter.CreateDelegate(typeof(Action<Kerbal, Kerbal.States>));
            updateOverlay = (UpdateOverlay)Delegate.CreateDelegate(typeof(UpdateOverlay), overlay);

            var type = typeof(PortraitFirstFrame);
            // Each transpiler runs FindRestore again on the instructions Harmony passes in, using
            // the render method name for its target.
            harmony.Patch(avatar, transpiler: new HarmonyMethod(type, nameof(AfterAvatarRender)));
            harmony.Patch(seat, transpiler: new HarmonyMethod(type, nameof(AfterSeatRender)));
            return true;
        }

        private static bool CanPatch(MethodInfo target, string render)
        {
            return target != null && Harmony.GetPatchInfo(target) == null && FindRestore(PatchProcessor.GetOriginalInstructions(target), render) >= 0;
        }

        // Match the compiler shape of the unmodified native method, rather
        // than simply the first restore, so an unsupported future body cannot
        // receive a code/data transposition.
        private static int FindRestore(IList<CodeInstruction> code, string render)
        {
            // The body must call the parameterless Camera method named by render exactly once;
            // with zero or two such calls the result is -1.
            var camera = AccessTools.Method(typeof(Camera), render, Type.EmptyTypes);
            var set = AccessTools.Method(typeof(FieldInfo), "SetValue", new[] { typeof(object), typeof(object) });
            var flag = AccessTools.DeclaredField(typeof(Kerbal), "canvasWillRenderCanvasesFieldInfo");
            if (camera == null || set == null || flag == null || code.Count(i => i.Calls(camera)) != 1) return -1;
            // Expected sequence: call render; ldarg.0; ldfld canvasWillRenderCanvasesFieldInfo;
            // ldnull; ldloc; call FieldInfo.SetValue; leave or leave.s. The returned index is the
            // SetValue call, and the x + 6 bound keeps the leave inside the list.
            for (int x = 0; x + 6 < code.Count; x++)
                if (code[x].Calls(camera) && code[x + 1].opcode == OpCodes.Ldarg_0 && code[x + 2].opcode == OpCodes.Ldfld
                    && Equals(code[x + 2].operand, flag) && code[x + 4].IsLdloc() && code[x + 5].Calls(set)
                    && code[x + 3].opcode == OpCodes.Ldnull && (code[x + 6].opcode == OpCodes.Leave || code[x + 6].opcode == OpCodes.Leave_S)) return x + 5;
            return -1;
        }
        private static IEnumerable<CodeInstruction> AfterAvatarRender(IEnumerable<CodeInstruction> input) { return Rewrite(input, "Render"); }
        private static IEnumerable<CodeInstruction> AfterSeatRender(IEnumerable<CodeInstruction> input) { return Rewrite(input, "RenderDontRestore"); }
        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> input, string render)
        {
            var code = new List<CodeInstruction>(input);
            int x = FindRestore(code, render);
            if (x < 0) return code;
            // The inserted ldarg.0 and call to Reveal sit after SetValue and inside the protected
            // block, before its leave. SetValue returns void, so the stack stays balanced. For
            // example, SetValue at 40 gives ldarg.0 at 41, the call at 42, and the leave at 43.
            code.Insert(x + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(x + 2, new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(PortraitFirstFrame), nameof(Reveal))));
            return code;
        }
        private static void Reveal(Kerbal actor)
        {
            // Acts only when the state is DEAD, the feature is enabled, and a crew record exists
            // whose roster status is not Dead; in every other case the Kerbal is left unchanged.
            if (readState(actor) != Kerbal.States.DEAD || !CrewPauseFeature.Enabled || actor.protoCrewMember == null
                || actor.protoCrewMember.rosterStatus == ProtoCrewMember.RosterStatus.Dead) return;
            // After this write the state is no longer DEAD, so later calls for the same Kerbal
            // return early while it stays BAILED_OUT.
            writeState(actor, Kerbal.States.BAILED_OUT);
            updateOverlay(actor);
            // Logs only when the environment variable is exactly "1".
            if (Environment.GetEnvironmentVariable("QUAMEVIK_VERIFY_PORTRAIT_FIRST_FRAME") == "1")
                Debug.Log("[QUAMEVIK CrewPause] Released startup overlay after native portrait render: " + actor.protoCrewMember.name
                    + " frame=" + Time.frameCount);
        }
    }
}
