/*
 * Keeps one Kerbal Engineer flight readout, the body-gravity display, from drawing when the flight
 * data it needs is missing. At startup it runs once: if the "rendering" option is on, it finds the
 * readout's Draw method and checks that the method's instructions read the active vessel and the
 * current main body. Only then does it add a prefix that checks those same values first. Any
 * failure removes the patch and logs a warning, and the component always destroys itself.
 */
using Quamevik.Menu;
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ralnotra.Loading
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class EngineerFlightReadouts : MonoBehaviour
    {
        private const string Owner = "ralnotra.engineer.flight-readout-lifetime";

        private void Awake()
        {
            var harmony = new Harmony(Owner);
            try
            {
                // A return inside try still runs finally, so the component is destroyed even when
                // the option is off or the readout type is absent.
                if (!StartupOptions.Enabled("rendering")) return;
                var bodyGravity = AccessTools.TypeByName("KerbalEngineer.Flight.Readouts.Body.BodyGravity");
                if (bodyGravity == null) return;
                var sectionType = AccessTools.TypeByName("KerbalEngineer.Unity.Flight.ISectionModule");
                var draw = sectionType == null ? null : AccessTools.DeclaredMethod(bodyGravity, "Draw", new[] { sectionType });
                var activeVessel = AccessTools.PropertyGetter(typeof(FlightGlobals), "ActiveVessel");
                var currentBody = AccessTools.Field(typeof(FlightGlobals), "currentMainBody");
                // The guard can only skip the call, which is harmless only when Draw returns
                // nothing.
                if (draw == null || draw.ReturnType != typeof(void))
                    throw new NotSupportedException("Kerbal Engineer changed its gravity readout.");
                // Matching the instructions confirms that Draw reads the same two sources the
                // prefix tests.
                var instructions = PatchProcessor.GetOriginalInstructions(draw);
                if (!instructions.Any(instruction => instruction.Calls(activeVessel))
                    || !instructions.Any(instruction => instruction.LoadsField(currentBody)))
                    throw new NotSupportedException("The gravity readout uses a different vessel source.");
                harmony.Patch(draw, prefix: new HarmonyMethod(typeof(EngineerFlightReadouts), nameof(HaveFlightBodies)));
                Debug.Log("[RALNOTRA Engineer] Installed the gravity readout scene guard.");
            }
            catch (Exception error)
            {
                // Unpatching by this owner id removes only patches made under it, leaving other
                // mods' patches in place.
                harmony.UnpatchAll(Owner);
                Debug.LogWarning("[RALNOTRA Engineer] " + error.Message);
            }
            finally
            {
                Destroy(this);
            }
        }

        /// <summary>
        /// Harmony passes Draw's first argument, the section, as __0; returning false skips Draw
        /// for that call, for example when no vessel is active.
        /// </summary>
        private static bool HaveFlightBodies(object __0)
        {
            var vessel = FlightGlobals.ActiveVessel;
            return __0 != null && vessel != null && vessel.mainBody != null && FlightGlobals.currentMainBody != null;
        }
    }
}
