/*
 * Finds materials, overlay cameras and dormant mesh colliders that the flight scene leaves behind,
 * and destroys them. Harmony patches feed it: a transpiler and a postfix on
 * ModulePartVariants.OnAwake record per-renderer materials against their Part, and the
 * Part.OnDestroy finalizer moves that part's set into Pending. Collider checks at scene-change
 * requests and on quad destruction queue quads. Queued work goes through ScheduleCleanup, which
 * runs one ReleaseResources coroutine at a time on the component and one frame later. Cleanup can
 * only be scheduled after Awake has succeeded, because instance stays null otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace StockOverEngineering {

public sealed class FlightResourceLifetime : MonoBehaviour {
  const string Owner = "StockOverEngineering.Stock.FlightResourceLifetime";
  /// <summary>
  /// ConditionalWeakTable does not keep its Part keys alive. Each value is the set of materials
  /// made for that runtime part, and it is handed to Pending when the part is destroyed.
  /// </summary>
  static readonly ConditionalWeakTable<Part, HashSet<Material>> Owned = new ConditionalWeakTable<Part, HashSet<Material>>();
  /// <summary>
  /// Materials waiting to be destroyed. Any that some renderer still shares stay here across
  /// passes.
  /// </summary>
  static readonly HashSet<Material> Pending = new HashSet<Material>();
  /// <summary>
  /// Instance IDs of the quad colliders that existed at the last scene-change request. A collider
  /// is destroyed only if it is listed here, so colliders created after that request are left
  /// alone.
  /// </summary>
  static readonly HashSet<int> PreviousColliders = new HashSet<int>();
  static readonly HashSet<PQ> PendingQuads = new HashSet<PQ>();
  static FlightResourceLifetime instance;
  /// <summary>
  /// True from scheduling until the coroutine resumes, so repeated requests start only one
  /// coroutine.
  /// </summary>
  static bool scheduled;
  static int materialsReleased;
  static int camerasReleased;
  static int collidersReleased;

  void Awake() {
    // With the loading option off, the component disarms and installs nothing.
    if (!Quamevik.Menu.StartupOptions.Enabled("loading")) {
      Quamevik.Menu.StartupOptions.Disarm(this);
      return;
    }
    try {
      // Harmony is loaded before Install touches HarmonyLib types. If the file is missing, the
      // load throws into the catch below.
      Assembly.LoadFrom(System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "000_Harmony", "0Harmony.dll"));
      instance = this;
      DontDestroyOnLoad(this);
      GameEvents.onGameSceneLoadRequested.Add(BeginSceneChange);
      Install();
      Debug.Log("[StockOverEngineering] flight-resource-lifetime Installed");
      Application.quitting += Report;
    } catch (Exception error) {
      // Undoing the listener and clearing instance keeps ScheduleCleanup from starting coroutines
      // on a destroyed component.
      if (GameEvents.onGameSceneLoadRequested != null)
        GameEvents.onGameSceneLoadRequested.Remove(BeginSceneChange);
      instance = null;
      Debug.LogWarning("[StockOverEngineering] flight-resource-lifetime unavailable: " + error);
      Destroy(this);
    }
  }

  void Start() {
    // Only the component whose Awake completed installs the auxiliary patches.
    if (instance == this)
      FlightAuxiliaryLifetime.Install();
  }

  static void Install() {
    // Any module version id other than this one aborts the install before anything is patched.
    if (typeof(Part).Module.ModuleVersionId != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
      throw new NotSupportedException("Flight resource ownership has not been reviewed for this assembly");
    var init = AccessTools.DeclaredMethod(typeof(ModulePartVariants), "OnAwake");
    var destroy = AccessTools.DeclaredMethod(typeof(Part), "OnDestroy");
    var cameraClosed = AccessTools.DeclaredMethod(typeof(FlightVesselOverlays), "OnDestroy");
    var colliderClosed = AccessTools.DeclaredMethod(typeof(PQSMod_QuadMeshColliders), "OnQuadDestroy");
    // Every target must exist and carry no patches at all, or nothing is patched.
    foreach (MethodInfo method in new[] { init, destroy, cameraClosed, colliderClosed })
      if (method == null || Harmony.GetPatchInfo(method) != null)
        throw new NotSupportedException("Flight resource lifecycle callback unavailable or already patched");

    var harmony = new Harmony(Owner);
    var owner = typeof(FlightResourceLifetime);
    try {
      harmony.Patch(init, postfix: new HarmonyMethod(owner, "RememberBaseVariant"), transpiler: new HarmonyMethod(owner, "TrackRendererMaterials"));
      harmony.Patch(destroy, finalizer: new HarmonyMethod(owner, "PartDestroyed"));
      harmony.Patch(cameraClosed, prefix: new HarmonyMethod(owner, "RememberCamera"), finalizer: new HarmonyMethod(owner, "ReleaseCamera"));
      harmony.Patch(colliderClosed, postfix: new HarmonyMethod(owner, "RetireCollider"));
    } catch {
      // If any Patch call fails, the patches already applied under this id are removed before the
      // error is rethrown to Awake.
      harmony.UnpatchAll(Owner);
      throw;
    }
  }

  static bool OwnsRuntimePart(Part part) {
    // Covers flight-scene parts only and excludes the part prefab itself. A part with no partInfo
    // counts as a runtime part.
    return part != null && HighLogic.LoadedSceneIsFlight && (part.partInfo == null || !ReferenceEquals(part.partInfo.partPrefab, part));
  }

  static IEnumerable<CodeInstruction> TrackRendererMaterials(IEnumerable<CodeInstruction> source) {
    var material = AccessTools.PropertyGetter(typeof(Renderer), "material");
    var retain = AccessTools.DeclaredMethod(typeof(FlightResourceLifetime), "ReadRendererMaterial");
    var output = new List<CodeInstruction>();
    int rewritten = 0;
    foreach (CodeInstruction input in source) {
      var instruction = new CodeInstruction(input);
      if (instruction.Calls(material)) {
        // The renderer is already on the stack, so pushing this (the ModulePartVariants) turns the
        // call into ReadRendererMaterial(renderer, module). The labels and blocks move to the
        // inserted load so that branches land before both arguments.
        var owner = new CodeInstruction(OpCodes.Ldarg_0);
        owner.labels.AddRange(instruction.labels);
        owner.blocks.AddRange(instruction.blocks);
        instruction.labels.Clear();
        instruction.blocks.Clear();
        output.Add(owner);
        instruction.opcode = OpCodes.Call;
        instruction.operand = retain;
        rewritten++;
      }
      output.Add(instruction);
    }
    // Exactly five material accesses are expected. Any other count throws, which fails Patch and
    // triggers the unpatch in Install.
    if (rewritten != 5)
      throw new InvalidOperationException("Unexpected ModulePartVariants material access");
    return output;
  }

  /// <summary>
  /// Reading sharedMaterial first shows whether the material getter has just handed back a
  /// per-renderer copy. Only such copies on runtime parts are recorded; otherwise this behaves like
  /// the plain getter.
  /// </summary>
  static Material ReadRendererMaterial(Renderer renderer, ModulePartVariants module) {
    if (!OwnsRuntimePart(module.part))
      return renderer.material;
    Material shared = renderer.sharedMaterial;
    Material instance = renderer.material;
    if (instance != null && instance != shared)
      Owned.GetOrCreateValue(module.part).Add(instance);
    return instance;
  }

  static void RememberBaseVariant(ModulePartVariants __instance) {
    Part part = __instance.part;
    if (!OwnsRuntimePart(part) || part.baseVariant == null)
      return;
    var resources = Owned.GetOrCreateValue(part);
    foreach (Material material in part.baseVariant.Materials)
      if (material != null)
        resources.Add(material);
  }

  /// <summary>
  /// This is a finalizer, so it runs even when OnDestroy throws, and returning __exception leaves
  /// that outcome unchanged.
  /// </summary>
  static Exception PartDestroyed(Part __instance, Exception __exception) {
    HashSet<Material> resources;
    if (!Owned.TryGetValue(__instance, out resources))
      return __exception;
    // The entry is removed first, so a repeated destroy finds nothing and queues nothing twice.
    Owned.Remove(__instance);
    Pending.UnionWith(resources);
    ScheduleCleanup();
    return __exception;
  }

  static void ScheduleCleanup() {
    // With no live component, nothing runs, and queued items wait until a later request schedules
    // a pass.
    if (scheduled || instance == null)
      return;
    scheduled = true;
    instance.StartCoroutine(ReleaseResources());
  }

  internal static void RetireMaterial(Material material) {
    if (material == null)
      return;
    Pending.Add(material);
    ScheduleCleanup();
  }

  static IEnumerator ReleaseResources() {
    // Waiting one frame lets destruction and scene changes already under way settle before
    // renderers are scanned.
    yield return null;
    // The flag is cleared before the work, so any request after this point schedules another pass.
    scheduled = false;
    foreach (PQ quad in PendingQuads) {
      // A quad is skipped unless its collider is still dormant and was recorded at the last
      // scene-change request.
      if (quad == null || !IsDormant(quad.meshCollider) || !PreviousColliders.Contains(quad.meshCollider.GetInstanceID()))
        continue;
      MeshCollider collider = quad.meshCollider;
      // The field is cleared before the immediate destroy, so the quad never refers to the freed
      // collider.
      quad.meshCollider = null;
      DestroyImmediate(collider);
      collidersReleased++;
    }
    PendingQuads.Clear();
    if (Pending.Count != 0) {
      // Every pending material starts out presumed unused and is struck out once any renderer,
      // inactive ones included, shares it. For example, Pending {A, B} with one renderer on B
      // destroys A and leaves B pending.
      var inUse = new HashSet<Material>(Pending);
      var materials = new List<Material>();
      foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>()) {
        if (renderer == null)
          continue;
        materials.Clear();
        renderer.GetSharedMaterials(materials);
        inUse.ExceptWith(materials);
        // The scan stops as soon as no candidate is left.
        if (inUse.Count == 0)
          break;
      }
      foreach (Material material in inUse) {
        Pending.Remove(material);
        if (material == null)
          continue;
        Destroy(material);
        materialsReleased++;
      }
    }
  }

  static bool IsDormant(MeshCollider collider) {
    // Dormant means disabled, with neither a mesh nor a physics material attached.
    return collider != null && !collider.enabled && collider.sharedMesh == null && collider.sharedMaterial == null;
  }

  void BeginSceneChange(GameScenes destination) {
    // Rebuilds the snapshot of existing quad colliders for later retirement checks and queues the
    // ones already dormant.
    PreviousColliders.Clear();
    foreach (PQ quad in Resources.FindObjectsOfTypeAll<PQ>()) {
      if (quad == null || quad.meshCollider == null)
        continue;
      PreviousColliders.Add(quad.meshCollider.GetInstanceID());
      if (IsDormant(quad.meshCollider))
        PendingQuads.Add(quad);
    }
    if (PendingQuads.Count != 0)
      ScheduleCleanup();
  }

  /// <summary>
  /// Postfix on OnQuadDestroy, where __0 is its first argument.
  /// </summary>
  static void RetireCollider(PQ __0) {
    if (__0 != null && IsDormant(__0.meshCollider) && PreviousColliders.Contains(__0.meshCollider.GetInstanceID())) {
      PendingQuads.Add(__0);
      ScheduleCleanup();
    }
  }

  /// <summary>
  /// This prefix captures the camera before OnDestroy runs.
  /// </summary>
  static void RememberCamera(FlightVesselOverlays __instance, out Camera __state) {
    __state = __instance.overlayCamera;
  }

  /// <summary>
  /// Destroys the captured camera's whole GameObject after OnDestroy, even if OnDestroy threw.
  /// </summary>
  static Exception ReleaseCamera(Camera __state, Exception __exception) {
    if (__state != null) {
      UnityEngine.Object.Destroy(__state.gameObject);
      camerasReleased++;
    }
    return __exception;
  }

  /// <summary>
  /// The pending count is the number of materials still waiting at quit.
  /// </summary>
  static void Report() {
    Debug.Log("[StockOverEngineering] flight-resource-lifetime materials=" + materialsReleased +
        " cameras=" + camerasReleased + " colliders=" + collidersReleased +
        " pending=" + Pending.Count);
  }
}
} // namespace StockOverEngineering
