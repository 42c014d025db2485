/*
 * At game startup, applies Patch when the "loading" startup option is on, logs any exception as
 * the fix being disabled, and then destroys this component.
 */
using Quamevik.Menu;
using UnityEngine;

namespace DlcCacheFix
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class Bootstrap : MonoBehaviour
    {
        public void Awake()
        {
            if (!StartupOptions.Enabled("loading"))
            {
                StartupOptions.Disarm(this);
                return;
            }

            try { Patch.Apply(); }
            catch (System.Exception e) { Debug.LogError("[DlcCacheFix] Disabled: " + e); }
            Destroy(this);
        }
    }
}
