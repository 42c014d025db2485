/*
 * Replaces the gallery's crew-transfer handler with a plain StartRefresh for the active vessel
 * whenever CrewTransferRefresh.PreservePortraits returns true for the transfer event; otherwise
 * the original handler runs.
 */
using HarmonyLib;
using System.Reflection;
using KSP.UI.Screens.Flight;

namespace StockOverEngineering.CrewPause
{
    [HarmonyPatch(typeof(KerbalPortraitGallery), "onCrewTransferred")]
    internal static class PreserveUnchangedCrewPortraits
    {
        private static readonly MethodInfo Refresh = AccessTools.Method(typeof(KerbalPortraitGallery), "StartRefresh");
        /// <summary>
        /// Returning true runs the original handler, which also happens when StartRefresh was not
        /// found. Returning false skips the original after the refresh has been invoked.
        /// </summary>
        private static bool Prefix(KerbalPortraitGallery __instance, GameEvents.HostedFromToAction<ProtoCrewMember, Part> __0)
        {
            if (Refresh == null || !CrewTransferRefresh.PreservePortraits(__0)) return true;
            Refresh.Invoke(__instance, new object[] { FlightGlobals.ActiveVessel });
            return false;
        }
    }
}
