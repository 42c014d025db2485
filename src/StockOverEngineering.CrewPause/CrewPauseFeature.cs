using HarmonyLib;

namespace StockOverEngineering.CrewPause
{
    /// <summary>
    /// The crew-pause payload: clears the start-up DEAD overlay after a portrait's first render and
    /// keeps the portrait gallery when a transfer leaves the active crew unchanged.
    /// </summary>
    public static class CrewPauseFeature
    {
        private const string Owner = "stockoverengineering.crew-pause";
        internal static bool Enabled { get; private set; }

        public static string Install()
        {
            var harmony = new Harmony(Owner);
            if (!PortraitFirstFrame.Attach(harmony))
                return "Stock portrait render unavailable or owned by another plugin";
            harmony.CreateClassProcessor(typeof(PreserveUnchangedCrewPortraits)).Patch();
            return "Installed";
        }

        public static void SetEnabled(bool value) { Enabled = value; }
    }

    internal static class CrewTransferRefresh
    {
        /// <summary>
        /// True when the kerbal moves between two parts of the active vessel: its crew, and so its
        /// portraits, stay the same and a refresh replaces the rebuild.
        /// </summary>
        internal static bool PreservePortraits(GameEvents.HostedFromToAction<ProtoCrewMember, Part> transfer)
        {
            if (!CrewPauseFeature.Enabled || transfer == null || transfer.from == null || transfer.to == null) return false;
            Vessel active = FlightGlobals.ActiveVessel;
            return active != null && transfer.from.vessel == active && transfer.to.vessel == active;
        }
    }
}
