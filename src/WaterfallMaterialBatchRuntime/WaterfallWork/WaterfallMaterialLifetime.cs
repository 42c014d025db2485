/*
 * Records which per-renderer material copies a Waterfall effect creates during initialization, and
 * hands them to an external retirement method when the effect is released. BeginInitialization and
 * EndInitialization save and restore the per-thread owner, so a nested initialization returns to
 * the outer owner. GetMaterial, called in that window, adds new copies to the owner's set.
 * ReleaseEffect, ReleaseModule or a failed initialization then retire each live material through a
 * delegate that BindRetirementQueue looks up once by reflection. Without that delegate nothing is
 * tracked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WaterfallWork
{
    public static class WaterfallMaterialLifetime
    {
        /// <summary>
        /// Weak keys, so an entry does not keep its effect alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Waterfall.WaterfallEffect,
            HashSet<UnityEngine.Material>> Ownership =
            new ConditionalWeakTable<Waterfall.WaterfallEffect, HashSet<UnityEngine.Material>>();

        [ThreadStatic]
        private static Waterfall.WaterfallEffect initializing;
        private static Action<UnityEngine.Material> retire;
        private static bool bound;
        private static int queued;

        /// <summary>
        /// Returns the previous owner, which the caller passes back to EndInitialization.
        /// </summary>
        public static Waterfall.WaterfallEffect BeginInitialization(Waterfall.WaterfallEffect owner)
        {
            if (!MaterialBatchRuntime.EffectsEnabled) return null;
            // The lookup runs at most once, even if it finds nothing.
            if (!bound) BindRetirementQueue();
            Waterfall.WaterfallEffect previous = initializing;
            initializing = owner;
            return previous;
        }

        public static void EndInitialization(Waterfall.WaterfallEffect previous, bool initialized)
        {
            Waterfall.WaterfallEffect owner = initializing;
            initializing = previous;
            // A failed initialization retires whatever it had already claimed.
            if (!initialized && owner != null) ReleaseEffect(owner);
        }

        public static UnityEngine.Material GetMaterial(UnityEngine.Renderer renderer)
        {
            Waterfall.WaterfallEffect owner = initializing;
            if (owner == null || retire == null) return renderer.material;

            // The material getter replaces the renderer's material with a copy on first access, so
            // reading sharedMaterial first makes the two differ only when this call made that
            // copy; an already instanced renderer is not claimed.
            UnityEngine.Material shared = renderer.sharedMaterial;
            UnityEngine.Material instance = renderer.material;
            if (instance != null && instance != shared)
                Ownership.GetOrCreateValue(owner).Add(instance);
            return instance;
        }

        public static void ReleaseEffect(Waterfall.WaterfallEffect effect)
        {
            HashSet<UnityEngine.Material> materials;
            if (!Ownership.TryGetValue(effect, out materials)) return;
            // The entry is removed before retiring, so a second release of the same effect returns
            // immediately.
            Ownership.Remove(effect);
            foreach (UnityEngine.Material material in materials)
            {
                // Unity's null check skips materials that were already destroyed.
                if (material == null) continue;
                retire(material);
                queued++;
            }
        }

        public static void ReleaseModule(Waterfall.ModuleWaterfallFX module)
        {
            if (module.FX == null) return;
            foreach (Waterfall.WaterfallEffect effect in module.FX) ReleaseEffect(effect);
        }

        private static void BindRetirementQueue()
        {
            bound = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Found by name in the loaded assemblies; it only qualifies if its static instance
                // field holds a live MonoBehaviour and it has a static RetireMaterial(Material)
                // method.
                Type service = assembly.GetType("StockOverEngineering.FlightResourceLifetime", false);
                if (service == null) continue;
                FieldInfo field = service.GetField("instance", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo method = service.GetMethod("RetireMaterial",
                    BindingFlags.Static | BindingFlags.NonPublic, null,
                    new[] { typeof(UnityEngine.Material) }, null);
                if (field == null ||
                    (field.GetValue(null) as UnityEngine.MonoBehaviour) == null || method == null)
                    continue;
                retire = (Action<UnityEngine.Material>)Delegate.CreateDelegate(
                    typeof(Action<UnityEngine.Material>), method);
                // The quit-time count is logged only when a retirement target was bound.
                UnityEngine.Application.quitting += Report;
                UnityEngine.Debug.Log("[QUAMEVIK Waterfall Material Lifetime] ownership tracking enabled");
                return;
            }
        }

        private static void Report()
        {
            UnityEngine.Application.quitting -= Report;
            UnityEngine.Debug.Log("[QUAMEVIK Waterfall Material Lifetime] queued=" + queued);
        }
    }
}
