/*
 * Removes callbacks that destroyed ModuleCargoPart instances left on the EVA construction mode
 * event, and deletes empty "velocity camera" objects left behind by the active vessel after
 * leaving a scene. It is created once at the main menu and survives scene changes. Reflection
 * reaches the event's internal entry list and firing counter, and each entry's originator and
 * delegate. Pruning runs on every scene load and when flight is ready, and is skipped while the
 * event is firing. Cameras are recorded by weak reference, and after the next scene load a
 * coroutine checks them for up to 30 frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StockOverEngineering {
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class FlightCargoSubscriptionLifetime : MonoBehaviour {
        /// <summary>
        /// Covers public and non-public instance members, which Bind needs to reach the event's
        /// internal fields.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private EventData<bool> source;
        private IList entries;
        private FieldInfo originator;
        private FieldInfo handler;
        private FieldInfo firing;
        private MethodInfo cargoCallback;
        private Action<int, int> removeRange;
        private bool subscribed;
        private Coroutine cameraCleanup;

        private void Awake() {
            // If the option is off or Bind fails, the component destroys itself before registering
            // anything, so subscribed stays false and OnDestroy unregisters nothing.
            if (!Quamevik.Menu.StartupOptions.Enabled("loading") || !Bind()) {
                Destroy(this);
                return;
            }
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += SceneLoaded;
            GameEvents.onFlightReady.Add(FlightReady);
            GameEvents.onGameSceneLoadRequested.Add(RememberFlightCameras);
            subscribed = true;
        }

        /// <summary>
        /// Returns false as soon as any expected member is missing or has the wrong shape, so Prune
        /// never works from a partial binding.
        /// </summary>
        private bool Bind() {
            source = GameEvents.OnEVAConstructionMode;
            if (source == null) return false;
            var owner = source.GetType();
            var eventsField = owner.GetField("events", Fields);
            firing = owner.GetField("numEventsFiring", Fields);
            if (eventsField == null || firing == null || firing.FieldType != typeof(int)) return false;
            entries = eventsField.GetValue(source) as IList;
            // The list must be generic so the entry type can be read from its first type argument.
            if (entries == null || !entries.GetType().IsGenericType) return false;
            var listType = entries.GetType();
            var entryType = listType.GetGenericArguments()[0];
            originator = entryType.GetField("originator", Fields);
            handler = entryType.GetField("evt", Fields);
            var removeMethod = listType.GetMethod("RemoveRange", new[] { typeof(int), typeof(int) });
            cargoCallback = typeof(ModuleCargoPart).GetMethod(
                "OnEVAConstructionMode",
                Fields,
                null,
                new[] { typeof(bool) },
                null);
            if (originator == null || handler == null || removeMethod == null ||
                removeMethod.ReturnType != typeof(void) || cargoCallback == null ||
                !typeof(Delegate).IsAssignableFrom(handler.FieldType)) return false;
            // The delegate is bound to this exact list instance, so it removes from the same list
            // that entries reads.
            removeRange = (Action<int, int>)Delegate.CreateDelegate(typeof(Action<int, int>), entries, removeMethod);
            return true;
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode) {
            Prune();
            // Starts cleanup only when cameras were recorded and no cleanup is already running;
            // the coroutine clears cameraCleanup when it ends.
            if (outgoingCameras.Count > 0 && cameraCleanup == null) {
                cameraCleanup = StartCoroutine(RemoveEmptyCameraNodes());
            }
        }

        private void OnDestroy() {
            if (!subscribed) return;
            SceneManager.sceneLoaded -= SceneLoaded;
            GameEvents.onFlightReady.Remove(FlightReady);
            GameEvents.onGameSceneLoadRequested.Remove(RememberFlightCameras);
            outgoingCameras.Clear();
        }

        private void FlightReady() {
            Prune();
            StartCoroutine(RememberCurrentCameras());
        }

        private IEnumerator RememberCurrentCameras() {
            // Waiting until the end of the frame lets the scan see objects created later in the
            // same frame as onFlightReady.
            yield return new WaitForEndOfFrame();
            RememberFlightCameras(GameScenes.FLIGHT);
        }

        private readonly List<CameraOwner> outgoingCameras = new List<CameraOwner>();

        private sealed class CameraOwner {
            internal WeakReference Node;
            internal WeakReference Part;
        }

        /// <summary>
        /// The next-scene argument is ignored. FindObjectsOfTypeAll also returns inactive cameras.
        /// </summary>
        private void RememberFlightCameras(GameScenes next) {
            if (!HighLogic.LoadedSceneIsFlight || FlightGlobals.ActiveVessel == null) return;
            foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>()) {
                if (camera == null || camera.name != "velocity camera") continue;
                var part = camera.GetComponentInParent<Part>();
                if (part == null || part.vessel != FlightGlobals.ActiveVessel) continue;
                // Deduplicates by GameObject identity, because both onFlightReady and the
                // scene-load request record cameras.
                if (outgoingCameras.Exists(existing => ReferenceEquals(
                        existing.Node.Target,
                        camera.gameObject))) continue;
                outgoingCameras.Add(new CameraOwner {
                    Node = new WeakReference(camera.gameObject),
                    Part = new WeakReference(part)
                });
            }
        }

        private IEnumerator RemoveEmptyCameraNodes() {
            for (int attempt = 0; attempt < 30 && outgoingCameras.Count > 0; attempt++) {
                yield return null;
                // Iterates backwards so that RemoveAt never shifts entries that have not been
                // visited yet.
                for (int i = outgoingCameras.Count - 1; i >= 0; i--) {
                    var owner = outgoingCameras[i];
                    var node = owner.Node.Target as GameObject;
                    // Unity's overloaded null check treats both collected and destroyed objects as
                    // gone, so either case drops the record.
                    if (node == null) {
                        outgoingCameras.RemoveAt(i);
                        continue;
                    }
                    var part = owner.Part.Target as Part;
                    // A node is destroyed only when its part is gone, it is under no Part, it has
                    // no children, and its only component is its Transform. Otherwise it is
                    // retried on the next frame.
                    if (part != null ||
                        node.GetComponentInParent<Part>() != null ||
                        node.transform.childCount != 0) continue;
                    var components = node.GetComponents<Component>();
                    if (components.Length != 1 || components[0] != node.transform) continue;
                    outgoingCameras.RemoveAt(i);
                    Destroy(node);
                    Debug.Log("[QUAMEVIK Cargo Lifecycle] Removed the empty velocity-camera node of an unloaded part.");
                }
            }
            cameraCleanup = null;
        }

        private void Prune() {
            // If the event object has been replaced, this rebinds to it, and if rebinding fails
            // the component removes itself.
            if (!ReferenceEquals(source, GameEvents.OnEVAConstructionMode) && !Bind()) {
                Destroy(this);
                return;
            }
            // Leaves the list untouched while the event is being raised.
            if ((int)firing.GetValue(source) != 0) return;
            int count = entries.Count;
            int kept = 0;
            // Compacts in place while keeping order. For example, [A, x, B, x] with x stale moves
            // B to index 1, gives kept=2, and then calls removeRange(2, 2).
            for (int i = 0; i < count; i++) {
                var entry = entries[i];
                if (!IsDestroyedCargo(entry)) {
                    if (kept != i) entries[kept] = entry;
                    kept++;
                }
            }
            if (kept == count) return;
            int removed = count - kept;
            removeRange(kept, removed);
            Debug.Log("[QUAMEVIK Cargo Lifecycle] Removed " + removed +
                " callbacks belonging to destroyed cargo parts.");
        }

        private bool IsDestroyedCargo(object entry) {
            var target = originator.GetValue(entry) as ModuleCargoPart;
            // Only exact ModuleCargoPart originators match, not subclasses, and only when the
            // delegate is that same module's OnEVAConstructionMode.
            if (ReferenceEquals(target, null) || target.GetType() != typeof(ModuleCargoPart)) return false;
            var callback = handler.GetValue(entry) as Delegate;
            if (callback == null ||
                !Equals(callback.Method, cargoCallback) ||
                !ReferenceEquals(callback.Target, target)) return false;
            // A destroyed module compares equal to null under Unity's overload even though its
            // reference is still set.
            if (target == null) return true;
            var part = target.part;
            // A live module counts as stale only when its part reference is set but that Part has
            // been destroyed. A part reference that is truly null is kept.
            return !ReferenceEquals(part, null) && part == null;
        }
    }
}
