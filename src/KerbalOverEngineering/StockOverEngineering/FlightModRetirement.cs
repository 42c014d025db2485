/*
 * Clears references that other loaded assemblies keep to flight objects after the flight scene
 * unloads. It works entirely through reflection on types looked up by full name, so each step does
 * nothing when a type or field is absent or has an unexpected shape. Static dictionaries are
 * pruned of entries whose key or value is a destroyed Unity object, and a coroutine clears one
 * static singleton once its object dies. A fence captured before unload later reports whether a
 * vessel's aero worker has stopped, and a Harmony postfix destroys a bare helper object left in
 * the persistent scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace StockOverEngineering
{
    internal static class FlightModRetirement
    {
        private const BindingFlags StaticFields = BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Returns a fence for the first vessel module whose runtime type has the full name shown.
        /// It returns null when the vessel has no module list or no such module, and the unload
        /// handler reads null as the worker being done.
        /// </summary>
        internal static FarWorkerFence CaptureFarWorker(Vessel vessel)
        {
            if (vessel.vesselModules == null)
                return null;
            foreach (VesselModule module in vessel.vesselModules)
            {
                if (module != null
                    && module.GetType().FullName == "FerramAerospaceResearch.FARAeroComponents.FARVesselAero")
                    return new FarWorkerFence(module);
            }
            return null;
        }

        /// <summary>
        /// Called from the flight unload handler after stock vessels and parts have been released.
        /// </summary>
        internal static void AfterFlightUnload()
        {
            RetireFarGui();
            RetireFireflyCameras();
        }

        /// <summary>
        /// Yields once per frame for up to two seconds of real time while the static field still
        /// holds the object seen at the start. When that object is destroyed the field is cleared;
        /// when the field is replaced or time runs out, the coroutine stops without writing.
        /// </summary>
        internal static IEnumerator RetireWaterfallWindow()
        {
            Type ui = AccessTools.TypeByName("Waterfall.UI.WaterfallUI");
            FieldInfo instance = ui == null
                ? null : ui.GetField("<Instance>k__BackingField", StaticFields);
            // Only a writable field of exactly the looked-up type is touched.
            if (instance == null || instance.IsInitOnly || instance.FieldType != ui)
                yield break;
            UnityEngine.Object editor = instance.GetValue(null) as UnityEngine.Object;
            if (ReferenceEquals(editor, null))
                yield break;
            float deadline = Time.realtimeSinceStartup + 2f;
            while (ReferenceEquals(instance.GetValue(null), editor))
            {
                // Unity's overloaded equality is true here once the native object is destroyed,
                // although the reference is still held.
                if (editor == null)
                {
                    instance.SetValue(null, null);
                    Debug.Log("[QUAMEVIK Flight Retirement] Waterfall editor owner retired");
                    yield break;
                }
                if (Time.realtimeSinceStartup >= deadline)
                    yield break;
                yield return null;
            }
        }

        /// <summary>
        /// A missing type or field, or a value that is not a dictionary, yields null, which prunes
        /// nothing.
        /// </summary>
        private static void RetireFarGui()
        {
            Type gui = AccessTools.TypeByName("FerramAerospaceResearch.FARGUI.FARFlightGUI.FlightGUI");
            FieldInfo guis = gui == null
                ? null : gui.GetField("vesselFlightGUI", StaticFields);
            IDictionary registry = guis == null ? null : guis.GetValue(null) as IDictionary;
            int removed = RemoveDestroyedEntries(registry);
            if (removed != 0)
                Debug.Log("[QUAMEVIK Flight Retirement] FAR GUI entries=" + removed);
        }

        private static void RetireFireflyCameras()
        {
            Type lighting = AccessTools.TypeByName("FireflyIdleFix.DepthLighting");
            FieldInfo cameras = lighting == null
                ? null : lighting.GetField("cameras", StaticFields);
            IDictionary registry = cameras == null ? null : cameras.GetValue(null) as IDictionary;
            int removed = RemoveDestroyedEntries(registry);
            if (removed != 0)
                Debug.Log("[QUAMEVIK Flight Retirement] Firefly cameras=" + removed);
        }

        /// <summary>
        /// Keys are gathered first and removed after the loop, because removing while enumerating
        /// would break the enumeration. Example: three entries, one with a destroyed value, give
        /// stale = [that key] and a result of 1. Null, read-only or fully live registries give 0.
        /// </summary>
        private static int RemoveDestroyedEntries(IDictionary registry)
        {
            if (registry == null || registry.IsReadOnly)
                return 0;
            List<object> stale = null;
            foreach (DictionaryEntry entry in registry)
            {
                if (!Destroyed(entry.Key) && !Destroyed(entry.Value))
                    continue;
                (stale ?? (stale = new List<object>())).Add(entry.Key);
            }
            if (stale == null)
                return 0;
            foreach (object key in stale)
                registry.Remove(key);
            return stale.Count;
        }

        /// <summary>
        /// True only for a Unity object whose managed reference exists but whose native object is
        /// gone; null and non-Unity values count as alive.
        /// </summary>
        private static bool Destroyed(object item)
        {
            UnityEngine.Object unity = item as UnityEngine.Object;
            return !ReferenceEquals(unity, null) && unity == null;
        }

        /// <summary>
        /// Watches one aero worker through a weak reference, so holding the fence does not keep the
        /// worker alive.
        /// </summary>
        internal sealed class FarWorkerFence
        {
            private readonly WeakReference worker;
            private readonly FieldInfo gate;
            private readonly FieldInfo running;
            private readonly FieldInfo retiring;

            internal FarWorkerFence(VesselModule module)
            {
                FieldInfo aero = AccessTools.DeclaredField(module.GetType(), "_vehicleAero");
                object instance = aero == null ? null : aero.GetValue(module);
                // With no worker every field stays null, and HasFinished then always answers
                // false.
                if (instance == null)
                    return;
                worker = new WeakReference(instance);
                Type workerType = instance.GetType();
                gate = AccessTools.DeclaredField(workerType, "voxelLifetime");
                running = AccessTools.DeclaredField(workerType, "voxelizing");
                retiring = AccessTools.DeclaredField(workerType, "retiring");
            }

            /// <summary>
            /// Any missing field or non-bool flag yields false, and a collected worker counts as
            /// finished. Otherwise the object in the gate field is locked without waiting. The
            /// worker is finished only while retiring is set and voxelizing is clear; a null gate
            /// or a lock held elsewhere yields false.
            /// </summary>
            internal bool HasFinished()
            {
                if (worker == null || gate == null || running == null || retiring == null
                    || running.FieldType != typeof(bool) || retiring.FieldType != typeof(bool))
                    return false;
                object instance = worker.Target;
                if (instance == null)
                    return true;
                object fence = gate.GetValue(instance);
                if (fence == null || !Monitor.TryEnter(fence))
                    return false;
                try
                {
                    return (bool)retiring.GetValue(instance)
                        && !(bool)running.GetValue(instance);
                }
                finally
                {
                    Monitor.Exit(fence);
                }
            }
        }
    }

    internal static class ParallaxSkyboxLifetime
    {
        /// <summary>
        /// Patches only a direct MonoBehaviour subclass with no declared instance fields and a
        /// single parameterless void Awake; any other shape stays unpatched.
        /// </summary>
        internal static void Install()
        {
            Type helper = AccessTools.TypeByName("Parallax.Scaled_System.SkyboxControl");
            if (helper == null || helper.BaseType != typeof(MonoBehaviour))
                return;
            FieldInfo[] fields = helper.GetFields(BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            MethodInfo[] methods = helper.GetMethods(BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (fields.Length != 0 || methods.Length != 1
                || methods[0].Name != "Awake" || methods[0].ReturnType != typeof(void)
                || methods[0].GetParameters().Length != 0)
                return;
            Harmony harmony = new Harmony("StockOverEngineering.Parallax.SkyboxLifetime");
            harmony.Patch(methods[0], postfix: new HarmonyMethod(
                typeof(ParallaxSkyboxLifetime), "RetireHelper"));
            Debug.Log("[QUAMEVIK Flight Retirement] Parallax skybox lifetime installed");
        }

        /// <summary>
        /// Harmony postfix on that Awake. It destroys the instance's GameObject only when that
        /// object is a childless root in the DontDestroyOnLoad scene.
        /// </summary>
        private static void RetireHelper(MonoBehaviour __instance)
        {
            GameObject retained = __instance.gameObject;
            // Exactly SkyboxControl and Transform: no payload enters Destroy.
            if (retained.scene.name != "DontDestroyOnLoad" || retained.transform.parent != null
                || retained.transform.childCount != 0
                || retained.GetComponents<Component>().Length != 2)
                return;
            UnityEngine.Object.Destroy(retained);
        }
    }
}
