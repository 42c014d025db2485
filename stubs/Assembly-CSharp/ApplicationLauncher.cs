// Stand-in for the game's toolbar (ApplicationLauncher). Press(button) does what a click on a
// stock toolbar button does: it toggles the button and calls onTrue or onFalse.
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();

namespace KSP.UI.Screens
{
    public partial class ApplicationLauncher : MonoBehaviour
    {
        [System.Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, MAINMENU = 64, ALWAYS = 127 }
        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        private void Awake() { Instance = this; }
        /// <summary>Called by the host once the scene's UI is up.</summary>
        public void MakeReady()
        {
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }
        /// <summary>Called by the host before a scene change.</summary>
        public void Unready()
        {
            if (!Ready) return;
            Ready = false;
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
        }
        private void OnDestroy()
        {
            Ready = false;
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            if (Instance == this) Instance = null;
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var button = new GameObject("Button").AddComponent<ApplicationLauncherButton>();
            button.onTrue = onTrue; button.onFalse = onFalse; button.onHover = onHover;
            button.onHoverOut = onHoverOut; button.onEnable = onEnable; button.onDisable = onDisable;
            button.VisibleInScenes = visibleInScenes;
            button.texture = texture;
            Buttons.Add(button);
            Debug.Log("[ApplicationLauncher] Added a mod button for " + onTrue?.Method.DeclaringType?.FullName);
            onEnable?.Invoke();
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            if (!Buttons.Remove(button)) return;
            Destroy(button.gameObject);
        }
    }

    public partial class ApplicationLauncherButton : MonoBehaviour
    {
        public Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;
        public ApplicationLauncher.AppScenes VisibleInScenes;
        public Texture texture;
        public bool IsOn { get; private set; }

        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall) onFalse?.Invoke(); }
        /// <summary>A click on the button.</summary>
        public void Press() { if (IsOn) SetFalse(); else SetTrue(); }
    }
}
