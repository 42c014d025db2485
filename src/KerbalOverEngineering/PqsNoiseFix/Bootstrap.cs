using System;
using KerbalOverEngineering.Options;
using Quamevik.Menu;
using UnityEngine;

namespace PqsNoiseFix
{
    /// <summary>
    /// Starts the noise preparation at load when terrain and Stock.PqsNoisePreparation are on, in
    /// the mode RALNOTRA_PQS_NOISE_MODE names (default 3, prepared), and reports its totals at
    /// quit.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class Bootstrap : MonoBehaviour
    {
        public void Awake()
        {
            if (!StartupOptions.Enabled("terrain")) { StartupOptions.Disarm(this); return; }
            if (Settings.Enabled("Stock.PqsNoisePreparation"))
            {
                try
                {
                    string mode = Environment.GetEnvironmentVariable("RALNOTRA_PQS_NOISE_MODE");
                    NoiseKernel.Apply(string.IsNullOrEmpty(mode) ? 3 : int.Parse(mode),
                        (kind, message) => Debug.Log("[RALNOTRA " + kind + "] " + message));
                    Application.quitting += NoiseKernel.Report;
                }
                catch (Exception e) { Debug.LogWarning("[RALNOTRA PQS Noise] Disabled: " + e.Message); }
            }
            Destroy(this);
        }
    }
}
