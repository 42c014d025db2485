/*
 * Patches PlanetShine at the main menu, when its startup option is on, so that after each
 * UpdateAlbedoLights call the albedo lights are merged into one light. Awake resolves the static
 * light array field into lightsField, which the postfix reads. patchFailed records a failed patch,
 * so Supported reports false from then on.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quamevik.Menu
{
    // Merges PlanetShine's matching directional albedo lights into one
    // reflected light along their combined direction.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal sealed class PlanetShineLighting : MonoBehaviour
    {
        private static FieldInfo lightsField;
        private static bool patchFailed;

        /// <summary>
        /// Resolve runs again on every read; the lookup is not cached.
        /// </summary>
        internal static bool Supported => !patchFailed &&
            Resolve(out _) != null;

        private void Awake()
        {
            if (StartupOptions.Enabled("planetshine-lighting"))
            {
                var method = Resolve(out var field);
                if (method != null)
                {
                    lightsField = field;
                    try
                    {
                        new Harmony("ralnotra.planetshine.reflected-light")
                            .Patch(method, postfix: new HarmonyMethod(
                                typeof(PlanetShineLighting),
                                nameof(AfterAlbedo)));
                        Debug.Log("[RALNOTRA PlanetShine] Single-source reflected lighting installed.");
                    }
                    catch (System.Exception exception)
                    {
                        patchFailed = true;
                        Debug.LogWarning("[RALNOTRA PlanetShine] Reflected light hook unavailable: " +
                            exception);
                    }
                }
            }
            Destroy(this);
        }

        private static MethodInfo Resolve(out FieldInfo field)
        {
            field = null;
            var assembly = System.AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(item => item.GetName().Name == "PlanetShine");
            var owner = assembly?.GetType("PlanetShine.PlanetShine", false);
            if (owner == null) return null;
            field = owner.GetField("albedoLights", BindingFlags.Static |
                BindingFlags.Public | BindingFlags.NonPublic);
            var method = owner.GetMethod("UpdateAlbedoLights", BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic, null,
                System.Type.EmptyTypes, null);
            // Requires a static GameObject[] field and a parameterless void instance method with a
            // body; GetMethodBody returns null for abstract or extern methods.
            return field != null && field.FieldType == typeof(GameObject[]) &&
                method != null && method.ReturnType == typeof(void) &&
                method.GetMethodBody() != null ? method : null;
        }

        /// <summary>
        /// Leaves the lights untouched unless at least two usable lights exist and every one is
        /// directional with the same color, culling mask and shadow settings as the first. It sums
        /// intensity times forward. For example, two intensity-1 lights facing (1,0,0) and (0,1,0)
        /// give a total of (1,1,0), so the first light gets intensity about 1.414 along
        /// (0.707,0.707,0) and the other is disabled.
        /// </summary>
        private static void AfterAlbedo()
        {
            var sources = (GameObject[])lightsField.GetValue(null);
            if (sources == null || sources.Length < 2) return;
            Light proto = null;
            Vector3 total = Vector3.zero;
            var count = 0;
            foreach (var source in sources)
            {
                if (!TryGetSource(source, out var light)) continue;
                if (light.type != LightType.Directional || proto != null &&
                    (light.color != proto.color ||
                        light.cullingMask != proto.cullingMask ||
                        light.shadows != proto.shadows ||
                        light.shadowStrength != proto.shadowStrength))
                    return;
                if (proto == null) proto = light;
                ++count;
                total += light.intensity * light.transform.forward;
            }
            if (count < 2) return;
            var intensity = total.magnitude;
            // This also rejects NaN. Opposing lights of equal intensity sum to zero and are left
            // as they were.
            if (!(intensity > 0) || float.IsInfinity(intensity)) return;
            foreach (var source in sources)
            {
                if (TryGetSource(source, out var light) && light != proto)
                    light.enabled = false;
            }
            proto.intensity = intensity;
            proto.transform.forward = total / intensity;
        }

        /// <summary>
        /// Only active, enabled lights with positive intensity count, both when summing and when
        /// disabling.
        /// </summary>
        private static bool TryGetSource(GameObject source, out Light light)
        {
            light = null;
            return source != null && source.TryGetComponent(out light) &&
                light.isActiveAndEnabled && light.intensity > 0;
        }
    }
}
