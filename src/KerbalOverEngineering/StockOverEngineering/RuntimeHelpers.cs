/*
 * Two one-shot main-menu addons use Harmony to give stock coroutines tracked handles, so that
 * starting one again first stops the instance already running. For PQS spheres, a transpiler sends
 * the StartCoroutine calls in StartSphere and ResetAndWait to helpers that store the started
 * enumerator per sphere in a weak table. The StopCoroutine(string) calls in ResetSphere and
 * ForceStart also go to a helper, which stops the stored enumerator as well, and an OnDestroy
 * postfix drops the sphere's entry. For flight music, the one StartCoroutine on the PlayFlight
 * enumerator in FlightSpaceMusic is rerouted the same way; ResetFlightValues stops it and
 * OnDestroy forgets it. Each addon checks its entry points before patching, removes its own
 * Harmony patches on any failure, and destroys itself at the end of Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace StockOverEngineering
{
    /// <summary>
    /// Created once at the main menu because the once flag is true; all the work happens in Awake.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class PqsCoroutineLifetime : MonoBehaviour
    {
        /// <summary>
        /// The last enumerator started for one sphere, with one slot for the update routine and one
        /// for the reset wait; null means nothing is tracked.
        /// </summary>
        private sealed class SphereRoutines
        {
            public IEnumerator Update;
            public IEnumerator WaitForReset;
        }

        private const string Owner = "StockOverEngineering.Stock.PqsCoroutineLifetime";
        /// <summary>
        /// Weak keys do not keep a PQS alive, and ForgetSphere removes an entry earlier when the
        /// sphere is destroyed.
        /// </summary>
        private static readonly ConditionalWeakTable<PQS, SphereRoutines> Routines =
            new ConditionalWeakTable<PQS, SphereRoutines>();
        /// <summary>
        /// Only these exact overloads are matched in the IL, so calls to other StartCoroutine or
        /// StopCoroutine overloads stay as they are.
        /// </summary>
        private static readonly MethodInfo StartRoutine = AccessTools.Method(
            typeof(MonoBehaviour), nameof(MonoBehaviour.StartCoroutine), new Type[] { typeof(IEnumerator) });
        private static readonly MethodInfo StopByName = AccessTools.Method(
            typeof(MonoBehaviour), nameof(MonoBehaviour.StopCoroutine), new Type[] { typeof(string) });
        /// <summary>
        /// Counters that are only incremented and are logged by Report when the application quits.
        /// </summary>
        private static int started, stopped, replaced;

        private void Awake()
        {
            var harmony = new Harmony(Owner);
            try
            {
                var pqs = typeof(PQS);
                var startSphere = AccessTools.DeclaredMethod(pqs, "StartSphere", new[] { typeof(bool) });
                var resetAndWait = AccessTools.DeclaredMethod(pqs, "ResetAndWait", Type.EmptyTypes);
                var resetSphere = AccessTools.DeclaredMethod(pqs, "ResetSphere", Type.EmptyTypes);
                var forceStart = AccessTools.DeclaredMethod(pqs, "ForceStart", Type.EmptyTypes);
                var onDestroy = AccessTools.DeclaredMethod(pqs, "OnDestroy", Type.EmptyTypes);
                // Any missing or mismatched member throws into the catch below, so no method is
                // left partly patched.
                if (startSphere == null || resetAndWait == null || resetSphere == null
                    || forceStart == null || onDestroy == null || onDestroy.IsStatic
                    || onDestroy.ReturnType != typeof(void) || StartRoutine == null
                    || StopByName == null)
                {
                    throw new NotSupportedException("Stock PQS coroutine entry points are unavailable");
                }

                // If one of the two start methods has the known external transpiler and the other
                // does not, this is treated as an error instead of adding these patches on top.
                bool startCommunityFix = HasCommunityFix(startSphere, "PQS_StartSphere_Transpiler");
                bool waitCommunityFix = HasCommunityFix(resetAndWait, "PQS_ResetAndWait_Transpiler");
                if (startCommunityFix != waitCommunityFix)
                    throw new NotSupportedException("KSPCF PQSCoroutineLeak is only partially installed");
                if (startCommunityFix)
                {
                    Debug.Log("[StockOverEngineering] KSPCF PQSCoroutineLeak already handles PQS coroutine lifetime.");
                    return;
                }

                var bind = new HarmonyMethod(typeof(PqsCoroutineLifetime), nameof(BindCoroutineHandles));
                // All four methods share one transpiler, which picks its replacement from
                // original.Name.
                foreach (var method in new[] { startSphere, resetAndWait, resetSphere, forceStart })
                    harmony.Patch(method, transpiler: bind);
                harmony.Patch(onDestroy, postfix: new HarmonyMethod(
                    typeof(PqsCoroutineLifetime), nameof(ForgetSphere)));
                // Subscribed only after every patch succeeded, so nothing is reported when the
                // external fix is in charge.
                Application.quitting += Report;
                Debug.Log("[StockOverEngineering] PQS coroutine lifetime installed.");
            }
            catch (Exception exception)
            {
                // Removes only the patches registered under this Harmony id.
                harmony.UnpatchAll(Owner);
                Debug.LogWarning("[StockOverEngineering] PQS coroutine lifetime unavailable: " + exception);
            }
            finally { Destroy(this); }
        }

        /// <summary>
        /// A transpiler counts only when its method name, the full name of its declaring type and
        /// the name of its assembly all match, so a transpiler elsewhere with the same name is
        /// ignored.
        /// </summary>
        private static bool HasCommunityFix(MethodBase target, string expectedPatch)
        {
            var info = Harmony.GetPatchInfo(target);
            if (info == null) return false;
            foreach (var patch in info.Transpilers)
            {
                var method = patch.PatchMethod;
                var declaringType = method.DeclaringType;
                if (method.Name == expectedPatch
                    && declaringType != null
                    && declaringType.FullName == "KSPCommunityFixes.Performance.PQSCoroutineLeak"
                    && declaringType.Assembly.GetName().Name == "KSPCommunityFixes")
                    return true;
            }
            return false;
        }

        private static IEnumerable<CodeInstruction> BindCoroutineHandles(
            IEnumerable<CodeInstruction> source, MethodBase original)
        {
            // ResetSphere must contain two StopCoroutine(string) calls and the other methods one
            // matching call each. A different count throws out of harmony.Patch into Awake's
            // catch.
            string method; MethodInfo stock; int expected;
            switch (original.Name)
            {
                case "StartSphere": method = nameof(StartSphereUpdate); stock = StartRoutine; expected = 1; break;
                case "ResetAndWait": method = nameof(StartResetWait); stock = StartRoutine; expected = 1; break;
                default:
                    method = nameof(StopRoutine); stock = StopByName; expected = original.Name == "ResetSphere" ? 2 : 1; break;
            }
            var replacement = AccessTools.DeclaredMethod(typeof(PqsCoroutineLifetime), method);
            var instructions = new List<CodeInstruction>();
            int calls = 0;
            foreach (var original_instruction in source)
            {
                // Works on copies, so the labels and blocks of each original instruction stay on
                // the edited one.
                var instruction = new CodeInstruction(original_instruction);
                if (instruction.Calls(stock))
                {
                    // A static call works here because the receiver and argument already on the
                    // stack become the helper's (sphere, argument) parameters, and the return
                    // types (Coroutine, or void for StopCoroutine) stay the same.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = replacement;
                    calls++;
                }
                instructions.Add(instruction);
            }
            if (calls != expected)
                throw new NotSupportedException("Unexpected coroutine call sites in " + original.Name);
            return instructions;
        }

        /// <summary>
        /// The first start for a sphere creates its SphereRoutines entry.
        /// </summary>
        private static Coroutine StartSphereUpdate(PQS sphere, IEnumerator routine)
            => Start(sphere, ref Routines.GetOrCreateValue(sphere).Update, routine);

        private static Coroutine StartResetWait(PQS sphere, IEnumerator routine)
            => Start(sphere, ref Routines.GetOrCreateValue(sphere).WaitForReset, routine);

        /// <summary>
        /// Stops and replaces the enumerator in one slot. A second StartSphere while the first
        /// update is tracked stops it (stopped=1, replaced=1), then starts the new one (started=2).
        /// </summary>
        private static Coroutine Start(PQS sphere, ref IEnumerator running, IEnumerator next)
        {
            if (Stop(sphere, ref running)) replaced++;
            running = next;
            try
            {
                var coroutine = sphere.StartCoroutine(next);
                started++;
                return coroutine;
            }
            catch
            {
                // If StartCoroutine throws, the slot is cleared only if it still holds this
                // enumerator, and the exception is rethrown to the stock caller.
                if (ReferenceEquals(running, next)) running = null;
                throw;
            }
        }

        /// <summary>
        /// Clears the slot before StopCoroutine, so the slot is empty even if that call throws;
        /// returns false when nothing was tracked.
        /// </summary>
        private static bool Stop(PQS sphere, ref IEnumerator running)
        {
            var previous = running;
            if (previous == null) return false;
            running = null;
            sphere.StopCoroutine(previous);
            stopped++;
            return true;
        }

        /// <summary>
        /// Only the names UpdateSphere and ResetAndWaitCoroutine map to slots. The stock
        /// stop-by-name call still follows in every case, including for spheres with no entry.
        /// </summary>
        private static void StopRoutine(PQS sphere, string name)
        {
            if (Routines.TryGetValue(sphere, out var owned))
            {
                if (name == "UpdateSphere") Stop(sphere, ref owned.Update);
                if (name == "ResetAndWaitCoroutine") Stop(sphere, ref owned.WaitForReset);
            }
            sphere.StopCoroutine(name);
        }

        private static void Report()
            => Debug.Log("[StockOverEngineering] PQS coroutine handles started=" + started
                + " stopped=" + stopped + " replaced=" + replaced);

        /// <summary>
        /// Harmony fills __instance with the PQS being destroyed; the entry is removed without
        /// stopping anything.
        /// </summary>
        private static void ForgetSphere(PQS __instance) => Routines.Remove(__instance);
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class FlightMusicLifetime : MonoBehaviour
    {
        private const string PatchOwner = "StockOverEngineering.Stock.FlightMusicLifetime";
        /// <summary>
        /// The flight playlist enumerator tracked per MusicLogic, kept under weak keys like the PQS
        /// table.
        /// </summary>
        private static readonly ConditionalWeakTable<MusicLogic, FlightPlaylist> Playlists =
            new ConditionalWeakTable<MusicLogic, FlightPlaylist>();

        private sealed class FlightPlaylist
        {
            internal IEnumerator Running;
        }

        private void Awake()
        {
            var harmony = new Harmony(PatchOwner);
            try
            {
                var initialize = AccessTools.DeclaredMethod(typeof(MusicLogic), "FlightSpaceMusic", Type.EmptyTypes);
                var reset = AccessTools.DeclaredMethod(typeof(MusicLogic), "ResetFlightValues", Type.EmptyTypes);
                var destroy = AccessTools.DeclaredMethod(typeof(MusicLogic), "OnDestroy", Type.EmptyTypes);
                // Each entry point must be an instance void method; otherwise the catch unpatches
                // this addon's id.
                if (initialize == null || initialize.IsStatic || initialize.ReturnType != typeof(void)
                    || reset == null || reset.IsStatic || reset.ReturnType != typeof(void)
                    || destroy == null || destroy.IsStatic || destroy.ReturnType != typeof(void))
                    throw new NotSupportedException("Stock flight music entry points are unavailable.");

                var suppliedType = typeof(FlightMusicLifetime);
                harmony.Patch(initialize, transpiler: new HarmonyMethod(
                    suppliedType, nameof(BindFlightPlaylist)));
                // Runs before the stock ResetFlightValues, so the tracked playlist is stopped
                // before the stock reset.
                harmony.Patch(reset, prefix: new HarmonyMethod(suppliedType, nameof(StopFlightPlaylist)));
                harmony.Patch(destroy, postfix: new HarmonyMethod(suppliedType, nameof(ForgetFlightPlaylist)));
                Debug.Log("[StockOverEngineering] Flight music coroutine lifetime installed.");
            }
            catch (Exception exception)
            {
                harmony.UnpatchAll(PatchOwner);
                Debug.LogWarning("[StockOverEngineering] Flight music coroutine lifetime unavailable: " + exception);
            }
            finally { Destroy(this); }
        }

        /// <summary>
        /// Needs exactly one PlayFlight call and exactly one StartCoroutine(IEnumerator) after it.
        /// For ldarg.0, ldarg.0, call PlayFlight, callvirt StartCoroutine, playlistIndex=2 and
        /// startIndex=3, and that one call is redirected to StartFlightPlaylist.
        /// </summary>
        private static IEnumerable<CodeInstruction> BindFlightPlaylist(IEnumerable<CodeInstruction> source)
        {
            var stockStart = AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.StartCoroutine),
                new[] { typeof(IEnumerator) });
            // PlayFlight must return IEnumerator so that its result matches StartFlightPlaylist's
            // playlist parameter.
            var playlist = AccessTools.DeclaredMethod(typeof(MusicLogic), "PlayFlight", Type.EmptyTypes);
            var starter = AccessTools.DeclaredMethod(typeof(FlightMusicLifetime), nameof(StartFlightPlaylist));
            if (stockStart == null || playlist == null || playlist.ReturnType != typeof(IEnumerator))
                throw new NotSupportedException("Stock flight playlist has changed.");
            var instructions = new List<CodeInstruction>(source);
            int playlistIndex = instructions.FindIndex(instruction => instruction.Calls(playlist));
            int startIndex = instructions.FindIndex(instruction => instruction.Calls(stockStart));
            if (playlistIndex < 0 || startIndex <= playlistIndex
                || startIndex != instructions.FindLastIndex(instruction => instruction.Calls(stockStart))
                || playlistIndex != instructions.FindLastIndex(instruction => instruction.Calls(playlist))
                || !KeepsPlaylistOnStack(instructions, playlistIndex + 1, startIndex))
                throw new NotSupportedException("Expected one stock flight playlist start.");
            instructions[startIndex] = new CodeInstruction(instructions[startIndex]) {
                opcode = System.Reflection.Emit.OpCodes.Call, operand = starter
            };
            return instructions;
        }

        /// <summary>
        /// Between the two calls the code may hold nothing, or exactly dup followed by pop, which
        /// leaves the stack unchanged, so the enumerator from PlayFlight is the argument
        /// StartCoroutine receives.
        /// </summary>
        private static bool KeepsPlaylistOnStack(List<CodeInstruction> instructions, int first, int end)
            => first == end
               || end - first == 2 && instructions[first].opcode == System.Reflection.Emit.OpCodes.Dup
                   && instructions[first + 1].opcode == System.Reflection.Emit.OpCodes.Pop;

        /// <summary>
        /// Stops any tracked playlist first, then tracks the new one only when StartCoroutine
        /// returns non-null; after a null result nothing is tracked.
        /// </summary>
        private static Coroutine StartFlightPlaylist(MusicLogic owner, IEnumerator playlist)
        {
            StopFlightPlaylist(owner);
            var coroutine = owner.StartCoroutine(playlist);
            if (coroutine != null)
                Playlists.GetOrCreateValue(owner).Running = playlist;
            return coroutine;
        }

        private static void StopFlightPlaylist(MusicLogic __instance)
        {
            // Returns quietly when nothing is tracked. Otherwise the entry is removed before
            // stopping, so it is gone even when Running is null.
            if (!Playlists.TryGetValue(__instance, out var owned)) return;
            Playlists.Remove(__instance);
            if (owned.Running != null) __instance.StopCoroutine(owned.Running);
        }

        /// <summary>
        /// Harmony passes the MusicLogic being destroyed; its entry is removed without stopping the
        /// coroutine.
        /// </summary>
        private static void ForgetFlightPlaylist(MusicLogic __instance) => Playlists.Remove(__instance);
    }
}
