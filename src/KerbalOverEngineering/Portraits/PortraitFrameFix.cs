/*
 * Patches the avatar update coroutine on cabin and EVA kerbals so that each returned enumerator is
 * wrapped by FrameCycle. Visible portraits can skip timed waits, and hidden ones can stop
 * advancing. Setup runs once in Awake, registers a live full-rate option and then destroys the
 * component, because the patches outlive it. Any setup failure removes the option and every patch
 * under this Harmony id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KerbalOverEngineering.Options;
using Quamevik.Menu;
using UnityEngine;
using UnityEngine.UI;

namespace KerbalOverEngineering.Portraits
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class PortraitFrameFix : MonoBehaviour
    {
        private const string Id = "KerbalOverEngineering.PortraitFrameFix";
        private static readonly FieldInfo CabinPortrait = AccessTools.Field(typeof(Kerbal), "portrait");
        private static readonly FieldInfo EvaPortrait = AccessTools.Field(typeof(KerbalEVA), "portrait");

        public void Awake()
        {
            if (!StartupOptions.Enabled("portraits")) { StartupOptions.Disarm(this); return; }
            if (!Settings.Enabled("Stock.PortraitFullRate") && !Settings.Enabled("Stock.PortraitHiddenCull")) { Destroy(this); return; }
            try
            {
                var harmony = new Harmony(Id);
                // Both fields are checked before anything is patched.
                if (CabinPortrait == null || EvaPortrait == null) throw new MissingFieldException("portrait");
                foreach (Type type in new[] { typeof(Kerbal), typeof(KerbalEVA) })
                {
                    MethodInfo method = AccessTools.DeclaredMethod(type, "kerbalAvatarUpdateCycle");
                    // The postfix replaces an IEnumerator by ref, so the return type must match
                    // exactly.
                    if (method == null || method.ReturnType != typeof(IEnumerator)) throw new MissingMethodException(type.Name, "kerbalAvatarUpdateCycle");
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(PortraitFrameFix), nameof(Wrap)));
                }
                if (Settings.Enabled("Stock.PortraitHiddenCull"))
                {
                    MethodInfo changed = AccessTools.Method(typeof(KSP.UI.Screens.Flight.KerbalPortrait), "RectContainment_OnContainmentChanged");
                    harmony.Patch(changed, postfix: new HarmonyMethod(typeof(PortraitFrameFix), nameof(PartialVisible)));
                }
                // The callback always accepts, so LiveOptions.Apply can switch full rate during a
                // session, and running cycles read it on every step.
                LiveOptions.Register("Stock.PortraitFullRate", Settings.Enabled("Stock.PortraitFullRate"), value => true);
                Debug.Log("[PortraitFrameFix] enabled: visible portraits every frame, hidden portraits no render; original cameras retained");
            }
            catch (Exception error)
            {
                LiveOptions.Unregister("Stock.PortraitFullRate");
                // Undoes partial work, such as a cabin patch applied before the EVA method was
                // found missing.
                new Harmony(Id).UnpatchAll(Id);
                Debug.LogError("[PortraitFrameFix] disabled: " + error);
            }
            Destroy(this);
        }

        // Re-evaluate on actual containment change only.
        private static void PartialVisible(KSP.UI.Screens.Flight.KerbalPortrait __instance, KSP.UI.Util.RectUtil.ContainmentLevel cLvl)
        {
            if (cLvl == KSP.UI.Util.RectUtil.ContainmentLevel.Partial) __instance.OnBecameVisible();
        }

        private static void Wrap(object __instance, ref IEnumerator __result)
        {
            if (__result == null) return;
            // Unity's overloaded equality makes a destroyed owner compare equal to null, which
            // ends the cycle.
            UnityEngine.Object owner = (UnityEngine.Object)__instance;
            FieldInfo field = __instance is Kerbal ? CabinPortrait : EvaPortrait;
            Visibility visibility = new Visibility(__instance, field);
            // The cull choice is fixed for the cycle's lifetime, whereas full rate is read live
            // and falls back to this start value when the key is unregistered.
            bool cullAtStart = Settings.Enabled("Stock.PortraitHiddenCull");
            bool fullRateAtStart = Settings.Enabled("Stock.PortraitFullRate");
            __result = FrameCycle.Run(__result,
                () => owner != null,
                () => !cullAtStart || visibility.Visible(),
                wait => LiveValue("Stock.PortraitFullRate", fullRateAtStart) && wait is WaitForSeconds);
        }

        private static bool LiveValue(string key, bool fallback) { bool value; return LiveOptions.TryGet(key, out value) ? value : fallback; }

        /// <summary>
        /// Decides on screen whether a kerbal's portrait image can currently be seen.
        /// </summary>
        private sealed class Visibility
        {
            private readonly object owner;
            private readonly FieldInfo field;
            private readonly Vector3[] corners = new Vector3[4];

            public Visibility(object owner, FieldInfo field) { this.owner = owner; this.field = field; }

            public bool Visible()
            {
                var portrait = field.GetValue(owner) as KSP.UI.Screens.Flight.KerbalPortrait;
                // Any missing, inactive or fully transparent piece counts as hidden.
                if (portrait == null || !portrait.isActiveAndEnabled) return false;
                RawImage image = portrait.portrait;
                if (image == null || !image.isActiveAndEnabled || image.color.a <= 0f || image.canvasRenderer.GetInheritedAlpha() <= 0f) return false;
                Canvas canvas = image.canvas;
                if (canvas == null || !canvas.isActiveAndEnabled) return false;
                Canvas root = canvas.rootCanvas;
                // Overlay canvases project with a null camera and use the whole screen as the
                // view.
                Camera camera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
                Rect portraitBounds = Bounds(image.rectTransform, camera);
                Rect viewBounds = new Rect(0f, 0f, Screen.width, Screen.height);
                if (camera != null) viewBounds = camera.pixelRect;
                // Partial containment is usable whenever any part is still in the cabin view.
                if (!Overlap(portraitBounds, viewBounds)) return false;
                var containment = portrait.rectContainment;
                // With no containment or container, overlapping the view is enough.
                return containment == null || containment.container == null || Overlap(portraitBounds, Bounds(containment.container, camera));
            }

            private Rect Bounds(RectTransform transform, Camera camera)
            {
                // Reuses one corner array per instance to avoid a new allocation on each check.
                transform.GetWorldCorners(corners);
                Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                for (int i = 0; i < 4; i++)
                {
                    Vector2 p = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                    min = Vector2.Min(min, p); max = Vector2.Max(max, p);
                }
                // Gives an axis-aligned screen rectangle, even for rotated images; for example,
                // corners (10,20), (10,60), (50,60) and (50,20) give x 10, y 20, width 40, height
                // 40.
                return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            }

            /// <summary>
            /// Strict comparisons mean edges that only touch do not overlap, so a.xMax 100 against
            /// b.xMin 100 is false, and any rectangle with zero size never overlaps.
            /// </summary>
            private static bool Overlap(Rect a, Rect b) { return a.width > 0f && a.height > 0f && b.width > 0f && b.height > 0f && a.xMin < b.xMax && a.xMax > b.xMin && a.yMin < b.yMax && a.yMax > b.yMin; }
        }
    }
}
