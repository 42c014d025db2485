/*
 * Finds the ShineFix.InteriorEvents type in the loaded ShineFix.Dynamic assembly and checks its
 * fields and its Unwatch method by reflection, then removes itself if any check fails. After each
 * scene unload it reads the shared current instance and collects destroyed parts and colour
 * changers from its dictionaries. Parts are removed through Unwatch and colour entries straight
 * from the dictionary, and then destroyed parts are pruned from the view's optional part sets. The
 * two retired lists are shared scratch state, emptied after every pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

/*
Works only against the optional ShineFix.Dynamic assembly. Any unproven layout of its shared statics, fields,
or Unwatch signature disables this instead of corrupting ShineFix.
*/

namespace KerbalOverEngineering {
    /// <summary>
    /// With the second argument true, KSP creates this addon once, at the first main menu, and
    /// DontDestroyOnLoad keeps it alive after that.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal sealed class ShineFixInteriorLifetime : MonoBehaviour {
        const string LogPrefix = "[RALNOTRA ShineFix Interior]";

        FieldInfo current;
        FieldInfo watches;
        FieldInfo colours;
        FieldInfo interiorView;
        FieldInfo dirtyParts;
        FieldInfo crewOnlyParts;
        MethodInfo unwatch;
        /// <summary>
        /// Scratch buffers that hold destroyed keys found during a pass; they are kept as fields so
        /// each unload reuses them.
        /// </summary>
        readonly List<Part> retiredParts = new List<Part>();
        readonly List<ModuleColorChanger> retiredColours = new List<ModuleColorChanger>();
        /// <summary>
        /// Records whether the sceneUnloaded handler was attached, so OnDestroy only detaches a
        /// handler that was added.
        /// </summary>
        bool subscribed;

        void Awake() {
            Type interiorEvents = null;
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) {
                if (loaded.GetName().Name != "ShineFix.Dynamic") continue;
                interiorEvents = loaded.GetType("ShineFix.InteriorEvents", false);
                break;
            }
            // Without the assembly there is nothing to maintain, so the component destroys itself
            // silently.
            if (interiorEvents == null) { Destroy(this); return; }

            current   = interiorEvents.GetField("current",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            watches   = interiorEvents.GetField("watches",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            colours   = interiorEvents.GetField("colours",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            interiorView = interiorEvents.GetField("view",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            // The two part sets are optional; if they are missing or have another type they stay
            // null and pruning them is skipped.
            if (interiorView != null && interiorView.FieldType.FullName == "ShineFix.InteriorView") {
                dirtyParts = OptionalPartSet(interiorView.FieldType, "dirtyParts",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                crewOnlyParts = OptionalPartSet(interiorView.FieldType, "crewOnlyParts",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            }
            unwatch   = interiorEvents.GetMethod("Unwatch",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(Part) }, null);
            // Every later cast and call relies on these shapes: a static current of the events
            // type, Dictionary fields keyed by Part and ModuleColorChanger, and a void
            // Unwatch(Part).
            if (current == null || current.FieldType != interiorEvents
                || !DictionaryWithKey(watches, typeof(Part))
                || !DictionaryWithKey(colours, typeof(ModuleColorChanger))
                || unwatch == null || unwatch.ReturnType != typeof(void)) {
                Debug.LogWarning(LogPrefix + " Watcher contract unavailable.");
                Destroy(this); return;
            }

            DontDestroyOnLoad(gameObject);
            SceneManager.sceneUnloaded += SceneUnloaded;
            subscribed = true;
            Debug.Log(LogPrefix + " Watcher retirement installed.");
        }

        /// <summary>
        /// Only the key type is checked; the value type is never read, because only keys are
        /// enumerated and removed.
        /// </summary>
        static bool DictionaryWithKey(FieldInfo field, Type key) {
            return field != null && field.FieldType.IsGenericType
                && field.FieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                && field.FieldType.GetGenericArguments()[0] == key;
        }

        static FieldInfo OptionalPartSet(Type owner, string name, BindingFlags flags) {
            FieldInfo field = owner.GetField(name, flags);
            return field != null && field.FieldType == typeof(HashSet<Part>) ? field : null;
        }

        static int RetirePartSet(object view, FieldInfo field) {
            if (view == null || field == null) return 0;
            HashSet<Part> parts = (HashSet<Part>)field.GetValue(view);
            return parts == null ? 0 : parts.RemoveWhere(IsRetired);
        }

        /// <summary>
        /// Unity's overloaded equality makes a destroyed object compare equal to null, so this
        /// matches destroyed parts as well as true nulls.
        /// </summary>
        static bool IsRetired(Part part) { return part == null; }

        void SceneUnloaded(Scene scene) {
            // current is static, so it is read with a null target; an instance that is missing or
            // destroyed ends the pass.
            MonoBehaviour raw = current.GetValue(null) as MonoBehaviour;
            if (raw == null) return;
            try {
                IDictionary partWatches = (IDictionary)watches.GetValue(raw);
                IDictionary colorWatches = (IDictionary)colours.GetValue(raw);
                if (partWatches == null || colorWatches == null) return;

                // Destroyed keys are gathered first, because removing them while enumerating the
                // dictionary would throw.
                foreach (Part part in partWatches.Keys) {
                    if (part == null) retiredParts.Add(part);
                }
                foreach (ModuleColorChanger module in colorWatches.Keys) {
                    if (module == null) retiredColours.Add(module);
                }
                if (retiredParts.Count > 0) {
                    // Awake already confirmed that Unwatch takes one Part and returns void, so
                    // binding it to raw as an Action<Part> succeeds; each removal goes through
                    // ShineFix's own cleanup.
                    Action<Part> removeWatch = (Action<Part>)Delegate.CreateDelegate(
                        typeof(Action<Part>), raw, unwatch);
                    foreach (Part part in retiredParts) removeWatch(part);
                }
                // Colour entries have no unwatch method, so they are removed directly from the
                // dictionary.
                foreach (ModuleColorChanger module in retiredColours) colorWatches.Remove(module);

                object view = interiorView == null ? null : interiorView.GetValue(raw);
                int dirty = RetirePartSet(view, dirtyParts);
                int crew = RetirePartSet(view, crewOnlyParts);
                // A log line is written only when at least one entry was removed, so clean unloads
                // stay quiet.
                if (retiredParts.Count > 0 || retiredColours.Count > 0 || dirty > 0 || crew > 0) {
                    Debug.Log(LogPrefix + " Retired " + retiredParts.Count
                        + " part watches and " + retiredColours.Count + " colour states, "
                        + dirty + " dirty and " + crew + " crew refresh entries after unloading "
                        + scene.name + ".");
                }
            } catch (Exception ex) {
                Debug.LogWarning(LogPrefix + " Watcher retirement encountered " + ex);
            } finally {
                // The buffers are cleared even after an exception, so a failed pass does not carry
                // stale keys into the next unload.
                retiredParts.Clear();
                retiredColours.Clear();
            }
        }

        void OnDestroy() {
            if (subscribed) SceneManager.sceneUnloaded -= SceneUnloaded;
        }
    }
}
