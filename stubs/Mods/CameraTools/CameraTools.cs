// Stand-in for the CameraTools mod: its flight controller adds one toolbar button the first time
// (hasAddedButton is static), discards the button it gets back, and toggles its window from it.
using KSP.UI.Screens;
using UnityEngine;

namespace CameraTools
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public partial class CamTools : MonoBehaviour
    {
        public static CamTools fetch;
        public static bool hasAddedButton;
        public bool guiEnabled;

        private void Awake() { fetch = this; }

        private void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(AddToolbarButton);
            if (ApplicationLauncher.Ready) AddToolbarButton();
        }

        private void AddToolbarButton()
        {
            if (hasAddedButton) return;
            Texture buttonTexture = new Texture2D(38, 38);
            ApplicationLauncher.Instance.AddModApplication(ToggleGui, ToggleGui, Dummy, Dummy, Dummy, Dummy,
                ApplicationLauncher.AppScenes.FLIGHT, buttonTexture);
            hasAddedButton = true;
        }

        private void ToggleGui() { guiEnabled = !guiEnabled; }

        private void Dummy() { }

        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddToolbarButton);
            if (fetch == this) fetch = null;
        }
    }
}
