/*
 * At the main menu, this component finds the loaded KerbalEngineer assembly by reflection and
 * checks for several members: the static OnSizeChanged event and its backing field, the
 * parameterless section handler, the two section list properties, and FlightEngineerCore.Start. If
 * every check passes, it patches Start with a prefix and a postfix. The prefix records which
 * sections and handler targets existed before Start runs. The postfix then unsubscribes handlers
 * whose sections are missing from the lists after Start. A separate sceneUnloaded handler removes
 * subscriptions held by destroyed display stacks. The static reflection handles are filled once in
 * Awake and read by all the static callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity = UnityEngine;

namespace KerbalOverEngineering {
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    sealed class KerbalEngineerReloadLifetime : MonoBehaviour {
        /// <summary>
        /// Compares by identity only, using RuntimeHelpers.GetHashCode, so any overridden Equals or
        /// GetHashCode on section objects cannot merge two distinct sections.
        /// </summary>
        sealed class ReferenceComparer : IEqualityComparer<object> {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object value) => RuntimeHelpers.GetHashCode(value);
        }
        /// <summary>
        /// Harmony creates this in the prefix and hands it to the postfix. Sections stays empty
        /// until one postfix has read the lists successfully, so on the first load no section
        /// counts as previously listed.
        /// </summary>
        sealed class LoadState {
            internal readonly HashSet<object> Sections = sectionsInitialized
                ? CurrentSections()
                : new HashSet<object>(ReferenceComparer.Instance);
            /// <summary>
            /// Holds the targets that already had a section-handler subscription before Start ran.
            /// </summary>
            internal readonly HashSet<object> Listeners = new HashSet<object>(
                Subscribers().Where(IsSectionHandler).Select(callback => callback.Target),
                ReferenceComparer.Instance
            );
        }
        static FieldInfo subscriptions;
        static MethodInfo removeSubscription, sectionHandler;
        static PropertyInfo stock, custom;
        static Type flightDisplay, trackingDisplay;
        static bool sectionsInitialized;
        /// <summary>
        /// Records that SceneUnloaded was added, so OnDestroy removes it only in that case.
        /// </summary>
        bool subscribed;

        void Awake() {
            Assembly engineer = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
                item => item.GetName().Name == "KerbalEngineer"
            );
            if (engineer == null || !Quamevik.Menu.StartupOptions.Enabled("loading")) {
                Destroy(this);
                return;
            }
            Type display = engineer.GetType("KerbalEngineer.GuiDisplaySize", false);
            Type library = engineer.GetType("KerbalEngineer.Flight.Sections.SectionLibrary", false);
            Type section = engineer.GetType("KerbalEngineer.Flight.Sections.SectionModule", false);
            Type flightCore = engineer.GetType("KerbalEngineer.Flight.FlightEngineerCore", false);
            EventInfo changed = display?.GetEvent(
                "OnSizeChanged",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic
            );
            // The event's backing delegate field shares the event's name. The check below requires
            // its type to equal the event handler type.
            subscriptions = display?.GetField(
                "OnSizeChanged",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic
            );
            // Passing true also returns a non-public remove accessor. Because the event is static,
            // the accessor is later invoked with a null target.
            removeSubscription = changed?.GetRemoveMethod(true);
            sectionHandler = section?.GetMethod(
                "OnSizeChanged",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null
            );
            stock = library?.GetProperty("StockSections", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            custom = library?.GetProperty("CustomSections", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            var start = flightCore?.GetMethod(
                "Start",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null
            );

            // If any required member is missing or has the wrong shape, the component disables
            // itself. A null method body means Start has no IL for Harmony to patch.
            if (
                subscriptions == null ||
                changed == null || subscriptions.FieldType != changed.EventHandlerType ||
                removeSubscription == null || sectionHandler == null ||
                stock == null || custom == null ||
                !typeof(System.Collections.IEnumerable).IsAssignableFrom(stock.PropertyType) ||
                !typeof(System.Collections.IEnumerable).IsAssignableFrom(custom.PropertyType) ||
                start == null || start.ReturnType != typeof(void) ||
                start.GetMethodBody() == null
            ) {
                Debug.LogWarning("[RALNOTRA KerbalEngineer] Section subscription contract unavailable.");
                Destroy(this);
                return;
            }
            flightDisplay = engineer.GetType("KerbalEngineer.Flight.DisplayStack", false);
            trackingDisplay = engineer.GetType("KerbalEngineer.TrackingStation.DisplayStackTS", false);
            var harmony = new Harmony("ralnotra.kerbalengineer.section-lifetime");
            try {
                harmony.Patch(
                    start,
                    prefix: new HarmonyMethod(typeof(KerbalEngineerReloadLifetime), nameof(BeforeStart)),
                    postfix: new HarmonyMethod(typeof(KerbalEngineerReloadLifetime), nameof(AfterStart))
                );
                SceneManager.sceneUnloaded += SceneUnloaded;
                subscribed = true;
                // The object survives scene changes, so the sceneUnloaded handler keeps running
                // after the menu scene is gone.
                DontDestroyOnLoad(gameObject);
                Debug.Log("[RALNOTRA KerbalEngineer] Section subscription retirement installed.");
            } catch (Exception error) {
                // Removes only patches made under this Harmony id, including any applied before
                // the exception.
                harmony.UnpatchAll(harmony.Id);
                Debug.LogWarning($"[RALNOTRA KerbalEngineer] Section subscription hook unavailable: {error}");
                Destroy(this);
            }
        }

        void OnDestroy() {
            if (subscribed) SceneManager.sceneUnloaded -= SceneUnloaded;
        }

        static void BeforeStart(out LoadState __state) {
            __state = new LoadState();
        }

        static void AfterStart(LoadState __state) {
            HashSet<object> current;
            try {
                // PropertyInfo.GetValue wraps getter exceptions in TargetInvocationException. On
                // that failure, the method returns before sectionsInitialized is set and before
                // any subscription is removed.
                current = CurrentSections();
            } catch (TargetInvocationException exception) {
                Debug.LogWarning($"[RALNOTRA KerbalEngineer] Section lists unavailable after flight startup: {exception.InnerException}");
                return;
            }
            sectionsInitialized = true;
            int removed = 0;
            foreach (var callback in Subscribers()) {
                // Handlers whose section is still listed are kept. Example: section A is listed
                // before and after Start, so it is skipped.
                if (!IsSectionHandler(callback) || current.Contains(callback.Target)) continue;
                // Example: section B was listed before Start but not after, so it is removed.
                // Section C gained a subscription during Start but is not listed afterward, so it
                // is also removed. A target that was subscribed before Start but was never listed
                // is kept.
                if (__state.Sections.Contains(callback.Target) || !__state.Listeners.Contains(callback.Target)) {
                    removeSubscription.Invoke(null, new object[] { callback });
                    removed++;
                }
            }
            if (removed > 0) {
                Debug.Log($"[RALNOTRA KerbalEngineer] Retired {removed} replaced section subscriptions.");
            }
        }

        static void SceneUnloaded(Scene scene) {
            int removed = 0;
            foreach (var callback in Subscribers()) {
                var target = callback.Target as UnityEngine.Object;
                // The first test skips null targets and targets that are not Unity objects. The
                // second uses Unity's overloaded inequality, which is true for live objects. Only
                // destroyed Unity objects get past this line.
                if (ReferenceEquals(target, null) || target != null) continue;
                var type = target.GetType();
                // The comparison requires an exact type match, so subclasses of either display
                // stack are left alone.
                if (type != flightDisplay && type != trackingDisplay) continue;
                removeSubscription.Invoke(null, new object[] { callback });
                removed++;
            }
            if (removed > 0) {
                Debug.Log($"[RALNOTRA KerbalEngineer] Retired {removed} destroyed display subscriptions.");
            }
        }

        /// <summary>
        /// Static handlers are excluded because their Target is null. Only delegates bound to the
        /// recorded handler method are counted.
        /// </summary>
        static bool IsSectionHandler(Delegate callback) =>
            callback.Target != null && callback.Method.Equals(sectionHandler);

        static HashSet<object> CurrentSections() {
            var sections = new HashSet<object>(ReferenceComparer.Instance);
            foreach (var property in new[] { stock, custom }) {
                // A null property value, or one that is not enumerable, is skipped. Null entries
                // inside a list are also skipped.
                if (!(property.GetValue(null, null) is System.Collections.IEnumerable values)) continue;
                foreach (var value in values) if (value != null) sections.Add(value);
            }
            return sections;
        }

        static Delegate[] Subscribers() {
            Delegate callbacks = (Delegate)subscriptions.GetValue(null);
            // GetInvocationList returns a new array, so the loops can remove subscriptions while
            // iterating without disturbing the enumeration. If there are no subscribers, an empty
            // array is returned.
            return callbacks == null ? new Delegate[0] : callbacks.GetInvocationList();
        }
    }
}
