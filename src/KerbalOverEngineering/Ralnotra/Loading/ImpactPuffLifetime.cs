/*
 * Installs a Harmony transpiler at game startup that rewrites KerbalFX's plume StopImmediate so
 * that each of its ParticleSystem.Stop calls goes through a helper that skips null or destroyed
 * layers. Any contract mismatch throws inside Awake, which removes the patch and logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Quamevik.Menu;
using UnityEngine;

namespace Ralnotra.Loading
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class ImpactPuffLifetime : MonoBehaviour
    {
        const string Owner = "ralnotra.kerbalfx.impact-puff-lifetime";

        void Awake()
        {
            try
            {
                Type field = AccessTools.TypeByName("KerbalFX.ImpactPuffs.VolumetricPlumeField");
                if (field == null || !StartupOptions.Enabled("rendering")) return;
                var stop = AccessTools.DeclaredMethod(field, "StopImmediate", Type.EmptyTypes);
                // Only a parameterless instance method returning void fits the transpiler;
                // anything else throws into the catch below.
                if (stop == null || stop.IsStatic || stop.ReturnType != typeof(void))
                    throw new NotSupportedException("KerbalFX changed the plume stop contract.");
                new Harmony(Owner).Patch(stop,
                    transpiler: new HarmonyMethod(typeof(ImpactPuffLifetime), "GuardStops"));
                Debug.Log("[RALNOTRA KerbalFX] Installed the impact-puff shutdown guard.");
            }
            catch (Exception error)
            {
                // Removes whatever this Harmony id already patched, so a failed install leaves
                // StopImmediate unchanged.
                new Harmony(Owner).UnpatchAll(Owner);
                Debug.LogWarning("[RALNOTRA KerbalFX] " + error);
            }
            finally
            {
                Destroy(this);
            }
        }

        static IEnumerable<CodeInstruction> GuardStops(IEnumerable<CodeInstruction> source)
        {
            var stop = AccessTools.DeclaredMethod(typeof(ParticleSystem), "Stop",
                new[] { typeof(bool), typeof(ParticleSystemStopBehavior) });
            var guarded = AccessTools.DeclaredMethod(typeof(ImpactPuffLifetime), "StopLiveLayer");
            var instructions = source.ToList();
            var calls = instructions.Where(instruction => instruction.Calls(stop)).ToArray();
            // Exactly three Stop calls are expected; any other count aborts the patch rather than
            // guarding only some of them.
            if (calls.Length != 3) throw new NotSupportedException("KerbalFX changed the plume layer layout.");
            foreach (var call in calls)
            {
                // A static call can replace callvirt because the instance is already on the stack
                // as the first argument, which matches StopLiveLayer's parameter order.
                call.opcode = System.Reflection.Emit.OpCodes.Call;
                call.operand = guarded;
            }
            return instructions;
        }

        static void StopLiveLayer(ParticleSystem layer, bool includeChildren, ParticleSystemStopBehavior behavior)
        {
            // Unity's overloaded null check also treats destroyed particle systems as null, so
            // those are skipped too.
            if (layer != null) layer.Stop(includeChildren, behavior);
        }
    }
}
