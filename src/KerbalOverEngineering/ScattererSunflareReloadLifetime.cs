/*
 * Removes sunflare camera hook components that Scatterer leaves behind once their flare is gone.
 * Awake finds the Scatterer assembly, reflects the hook type and its flare field, and checks their
 * types, or removes itself if any check fails or the "loading" option is off. RetireOrphans uses
 * that reflected state on each flight-ready event.
 */
namespace KerbalOverEngineering;

using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
internal sealed class ScattererSunflareReloadLifetime : MonoBehaviour
{
    private Type hookType;
    private FieldInfo owner;
    private bool registered;

    private void Awake()
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(candidate =>
            string.Equals(candidate.GetName().Name, "Scatterer", StringComparison.OrdinalIgnoreCase));
        if (assembly is null || !Quamevik.Menu.StartupOptions.Enabled("loading"))
        {
            Destroy(this);
            return;
        }

        hookType = assembly.GetType("Scatterer.SunflareCameraHook", false);
        var flareType = assembly.GetType("Scatterer.SunFlare", false);
        if (hookType is not null)
            owner = hookType.GetField("flare", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // These checks make the Behaviour cast and the flare field read in RetireOrphans valid for
        // every object found.
        if (hookType is null || !typeof(Behaviour).IsAssignableFrom(hookType)
                             || flareType is null || !typeof(UnityEngine.Object).IsAssignableFrom(flareType)
                             || owner is null || owner.FieldType != flareType)
        {
            Destroy(this);
            return;
        }

        GameEvents.onFlightReady.Add(RetireOrphans);
        // OnDestroy unsubscribes only when this line was reached, because the early Destroy calls
        // skip the Add.
        registered = true;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (registered)
            GameEvents.onFlightReady.Remove(RetireOrphans);
    }

    private void RetireOrphans()
    {
        int retired = 0;
        foreach (var value in Resources.FindObjectsOfTypeAll(hookType))
        {
            var hook = value as Behaviour;
            if (hook == null)
                continue;

            var flare = owner.GetValue(hook) as UnityEngine.Object;
            // Unity's overloaded comparison treats a destroyed flare as null, so unset and
            // destroyed flares both count as orphaned.
            if (flare != null)
                continue;

            Scene scene = hook.gameObject.scene;
            // FindObjectsOfTypeAll also returns prefabs and assets that belong to no loaded scene,
            // and those are left untouched.
            if (!scene.IsValid() || !scene.isLoaded)
                continue;

            // Destroy takes effect only at the end of the frame, so the hook is disabled first to
            // stop it running until then.
            hook.enabled = false;
            Destroy(hook);
            retired++;
        }

        if (retired > 0)
            Debug.Log($"[RALNOTRA Scatterer] Removed {retired} sunflare camera hooks without live owners.");
    }
}
