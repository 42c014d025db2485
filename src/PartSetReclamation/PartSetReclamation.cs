/*
 * Removes resource-flow event subscriptions left behind by PartSet instances whose vessel or parts
 * are already destroyed, and logs each pass. Install checks by reflection that PartSet.HookEvents
 * exists and has no Harmony patches, and that PartSet's private fields have the expected types. It
 * then wraps the two GameEvents subscription lists and prunes them after every scene load and on
 * flight-ready. Each prune compacts both lists in place and appends one tab-separated line to the
 * log: stage, removed counts, remaining counts and elapsed milliseconds. Install must succeed
 * before any prune, since the static fields it fills are used unchecked.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class PartSetReclamation {
  const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
  static readonly FlightListener listener = new FlightListener();
  static FieldInfo vessel, parts, ship;
  static SubscriptionList flowState, flowMode;
  static string log;

  public static string Install(string outputPath) {
    var hook = typeof(PartSet).GetMethod("HookEvents", Fields);
    // Any failure returns a message and leaves nothing registered.
    if (hook == null || Harmony.GetPatchInfo(hook) != null)
      return "PartSet.HookEvents is unavailable or another plugin owns its lifecycle";
    vessel = typeof(PartSet).GetField("vessel", Fields);
    parts = typeof(PartSet).GetField("targetParts", Fields);
    ship = typeof(PartSet).GetField("ship", Fields);
    if (vessel == null || vessel.FieldType != typeof(Vessel) ||
        parts == null || parts.FieldType != typeof(System.Collections.Generic.HashSet<Part>) ||
        ship == null || ship.FieldType != typeof(ShipConstruct))
      return "Unsupported stock PartSet owner layout";
    flowState = new SubscriptionList(GameEvents.onPartResourceFlowStateChange, "OnFlowStateChange");
    flowMode = new SubscriptionList(GameEvents.onPartResourceFlowModeChange, "OnFlowModeChange");
    log = outputPath;
    SceneManager.sceneLoaded += AfterSceneLoad;
    GameEvents.onFlightReady.Add(listener.OnReady);
    return "Installed";
  }

  /// <summary>
  /// With a vessel set, the Unity-overloaded == decides whether it is destroyed. Without one, a set
  /// holding a ship construct is kept. Otherwise it counts as destroyed only if its parts are
  /// non-empty and every part is a destroyed Unity object, meaning a non-null reference that
  /// compares equal to null. For example, {destroyed, destroyed} gives true, {destroyed, alive}
  /// gives false, and a set of only true nulls gives false because anyDead stays false.
  /// </summary>
  static bool DestroyedOwner(PartSet set) {
    var owner = (Vessel)vessel.GetValue(set);
    if (!ReferenceEquals(owner, null)) return owner == null;
    if (ship.GetValue(set) != null) return false;
    var bound = (System.Collections.Generic.HashSet<Part>)parts.GetValue(set);
    if (bound == null || bound.Count == 0) return false;
    bool allDead = true, anyDead = false;
    foreach (var part in bound) {
      if (part != null) allDead = false;
      else anyDead |= !ReferenceEquals(part, null);
    }
    return allDead && anyDead;
  }
  static void AfterSceneLoad(Scene scene, LoadSceneMode mode) {
    Prune("scene-" + scene.buildIndex);
  }

  static void Prune(string stage) {
    var start = Stopwatch.GetTimestamp();
    var removedState = flowState.Prune();
    var removedMode = flowMode.Prune();
    using (var writer = File.AppendText(log))
      writer.WriteLine(string.Format(CultureInfo.InvariantCulture,
        "{0}\t{1}\t{2}\t{3}\t{4}\t{5:F3}",
        stage, removedState, removedMode, flowState.Count, flowMode.Count,
        (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency));
  }

  /// <summary>
  /// Stable in-place compaction: survivors shift forward in order, then one removeRange call drops
  /// the tail. For [a,X,b,X] with X removed, the loop leaves [a,b,b,X] with live=2, and
  /// removeRange(2,2) leaves [a,b], returning 2.
  /// </summary>
  public static int Compact(IList list, Predicate<object> remove,
                            Action<int,int> removeRange) {
    var count = list.Count;
    int live = 0;
    for (var i = 0; i < count; i++) {
      var entry = list[i];
      if (remove(entry)) continue;
      if (live != i) list[live] = entry;
      live++;
    }
    var removed = count - live;
    if (removed != 0) removeRange(live, removed);
    return removed;
  }

  sealed class FlightListener {
    internal void OnReady() {
      Prune("flight-ready");
    }
  }

  sealed class SubscriptionList {
    readonly object owner;
    readonly IList entries;
    readonly FieldInfo originator, firing;
    readonly Action<int, int> removeRange;
    readonly string callback;
    readonly FieldInfo handler;

    internal SubscriptionList(object owner, string callback) {
      this.owner = owner;
      this.callback = callback;
      var type = owner.GetType();
      entries = (IList)type.GetField("events", Fields).GetValue(owner);
      firing = type.GetField("numEventsFiring", Fields);
      var entryType = entries.GetType().GetGenericArguments()[0];
      originator = entryType.GetField("originator", Fields);
      handler = entryType.GetField("evt", Fields);
      // Binds the concrete list's RemoveRange(int,int) to this list instance so Compact can trim
      // in one call.
      removeRange = (Action<int, int>)Delegate.CreateDelegate(
        typeof(Action<int, int>), entries, entries.GetType().GetMethod("RemoveRange", new[] {
          typeof(int),
          typeof(int)
        }));
      if (firing == null || originator == null || handler == null)
        throw new InvalidOperationException("Unsupported GameEvents subscription layout");
    }

    internal int Count { get { return entries.Count; } }

    internal int Prune() {
      // While the event is dispatching, the list is left untouched so entries are not shifted
      // under the running loop.
      if ((int)firing.GetValue(owner) != 0) return 0;
      return PartSetReclamation.Compact(entries, IsObsolete, removeRange);
    }

    bool IsObsolete(object entry) {
      var set = originator.GetValue(entry) as PartSet;
      // Only exact PartSet originators qualify, and only when the handler is PartSet's method with
      // this list's callback name.
      if (set == null || set.GetType() != typeof(PartSet)) return false;
      var callbackMethod = ((Delegate)handler.GetValue(entry)).Method;
      if (callbackMethod.DeclaringType != typeof(PartSet) || callbackMethod.Name != callback ||
          !DestroyedOwner(set)) return false;
      // Takes the set out of the finalization queue once its subscription is judged obsolete.
      GC.SuppressFinalize(set);
      return true;
    }
  }
}
