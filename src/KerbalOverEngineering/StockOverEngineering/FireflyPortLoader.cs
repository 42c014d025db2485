/*
 * Runs once when the main menu starts: if any listed startup option is enabled and the Firefly
 * assembly is loaded, it loads the embedded FireflyRuntime assembly and attaches its Bootstrap
 * type to this GameObject. Failures are logged, and the loader always removes itself afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StockOverEngineering
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class FireflyPortLoader : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                if (!Quamevik.Menu.StartupOptions.Enabled("firefly-effects")
                    && !Quamevik.Menu.StartupOptions.Enabled("Firefly.ZeroStrengthGate")
                    && !Quamevik.Menu.StartupOptions.Enabled("Firefly.DepthLighting")
                    && !Quamevik.Menu.StartupOptions.Enabled("Firefly.GlobalCommandDedup")
                    && !Quamevik.Menu.StartupOptions.Enabled("Firefly.AtomicCalls")
                    && !Quamevik.Menu.StartupOptions.Enabled("Firefly.DepthBudget")
                    && !Quamevik.Menu.StartupOptions.Enabled("Firefly.NativeDepth"))
                    return;

                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Skips when Firefly is absent, or when a loaded assembly already defines the
                // Bootstrap type, so the runtime is not loaded twice.
                if (!assemblies.Any(assembly => assembly.GetName().Name == "Firefly")
                    || assemblies.Any(assembly => assembly.GetType("FireflyIdleFix.Bootstrap", false) != null))
                    return;

                // A missing resource yields a null stream, so CopyTo throws and the catch below
                // logs it.
                using (var input = typeof(FireflyPortLoader).Assembly.GetManifestResourceStream("FireflyRuntime"))
                using (var memory = new MemoryStream())
                {
                    input.CopyTo(memory);
                    var runtime = Assembly.Load(memory.ToArray());
                    // Passing true makes a missing type throw instead of returning null.
                    gameObject.AddComponent(runtime.GetType("FireflyIdleFix.Bootstrap", true));
                }
            }
            catch (Exception exception)
            {
                Debug.LogError("[QUAMEVIK Firefly] Could not load the port: " + exception);
            }
            finally
            {
                // Destroys only this component, so the added Bootstrap stays on the GameObject.
                Destroy(this);
            }
        }
    }
}
