/*
 * Installs Harmony patches into Waterfall in four independent groups. Each group has its own
 * Harmony id, so a group that throws is unpatched and logged alone while the other groups still
 * bind. The batch group reroutes integrator updates, Material.SetFloat and Renderer.enabled into
 * MaterialBatchRuntime and brackets each effect update. The lifetime group sends Renderer.material
 * reads in initialization code through WaterfallMaterialLifetime and hooks effect init, cleanup
 * and module destroy. The numeric group swaps copy and integrate calls for single-element fast
 * paths, and the ShineFix group keeps ShineFix away from renderers of initialized effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Waterfall;

namespace WaterfallWork
{
 public static class WaterfallCompatibility
 {
  /// <summary>
  /// Set only at the end of a successful BindBatch, after every IL shape check has passed. It
  /// becomes true even when EffectsEnabled is false and no batch patch was applied.
  /// </summary>
  public static bool Available { get; private set; }
  /// <summary>
  /// Becomes true only after all lifetime patches have been applied.
  /// </summary>
  public static bool LifetimeInstalled { get; private set; }
  /// <summary>
  /// Each owner string serves both as the Harmony id and as the scope that UnpatchAll rolls back
  /// when its group fails.
  /// </summary>
  private const string BatchOwner = "ralnotra.waterfall.material-batch";
  private const string LifetimeOwner = "ralnotra.waterfall.material-lifetime";
  private const string NumericOwner = "ralnotra.waterfall.numeric-loops";
  private const string ShineFixOwner = "ralnotra.waterfall.shinefix-material-ownership";
  /// <summary>
  /// Shared by the recording postfix, the ShineFix prefix and the scene-unload pruning.
  /// </summary>
  static readonly WeakPlumeIndex PlumeRenderers = new WeakPlumeIndex();
  /// <summary>
  /// Maps instance ids to weak references, so a recorded renderer stays collectable. Lookups
  /// compare object identity, so an id reused by a different object never matches.
  /// </summary>
  internal sealed class WeakPlumeIndex
  {
    readonly Dictionary<int, WeakReference> renderers = new Dictionary<int, WeakReference>();

    /// <summary>
    /// Writes the entry when it is missing, collected or held by another object under the same id;
    /// a live identical entry is left as is.
    /// </summary>
    internal void Record(int id, object renderer)
    {
      if (!Contains(id, renderer))
        renderers[id] = new WeakReference(renderer);
    }

    /// <summary>
    /// Removes a collected entry as a side effect. Returns true only when the stored target is the
    /// very object passed in.
    /// </summary>
    internal bool Contains(int id, object renderer)
    {
      WeakReference reference;
      if (!renderers.TryGetValue(id, out reference))
        return false;
      object target = reference.Target;
      if (target == null)
        renderers.Remove(id);
      return ReferenceEquals(target, renderer);
    }

    /// <summary>
    /// Keys are gathered first because removing from a Dictionary while enumerating it throws. The
    /// list is allocated only when there is something to remove. The predicate may receive null for
    /// collected targets.
    /// </summary>
    internal void RemoveDead(Predicate<object> dead)
    {
      List<int> stale = null;
      foreach (KeyValuePair<int, WeakReference> entry in renderers)
      {
        if (dead(entry.Value.Target))
        {
          if (stale == null)
            stale = new List<int>();
          stale.Add(entry.Key);
        }
      }
      if (stale != null)
        foreach (int id in stale)
          renderers.Remove(id);
    }
  }

  /// <summary>
  /// The groups bind in order, each inside its own try. A failure part way through a binder leaves
  /// no half-installed hooks, because only that group's owner id is unpatched.
  /// </summary>
  public static void Initialize()
  {
   try { BindBatch(); }
   catch (Exception exception)
   {
    new Harmony(BatchOwner).UnpatchAll(BatchOwner);
    Debug.LogWarning("[RALNOTRA Waterfall] Batching unavailable: " + exception);
   }
   try { BindLifetime(); }
   catch (Exception exception)
   {
    new Harmony(LifetimeOwner).UnpatchAll(LifetimeOwner);
    Debug.LogWarning("[RALNOTRA Waterfall] Material cleanup unavailable: " + exception);
   }
   try { BindNumericLoops(); }
   catch (Exception exception)
   {
    new Harmony(NumericOwner).UnpatchAll(NumericOwner);
    Debug.LogWarning("[RALNOTRA Waterfall] Numeric loop optimization unavailable: " + exception);
   }
   try { ShieldPlumeMaterialsFromShineFix(); }
   catch (Exception exception)
   {
    new Harmony(ShineFixOwner).UnpatchAll(ShineFixOwner);
    Debug.LogWarning("[RALNOTRA Waterfall] ShineFix material ownership guard unavailable: " + exception);
   }
  }

  /// <summary>
  /// Returns without patching when no loaded assembly defines ShineFix.Runtime. It checks both
  /// signatures, both return types and the field type before patching, and throws on any mismatch
  /// so that Initialize rolls the group back.
  /// </summary>
  static void ShieldPlumeMaterialsFromShineFix()
  {
   Type shineType = AppDomain.CurrentDomain.GetAssemblies()
    .Select(assembly => assembly.GetType("ShineFix.Runtime", false))
    .FirstOrDefault(type => type != null);
   if (shineType == null) return;
   MethodInfo initializeEffect = Required(typeof(WaterfallEffect), "InitializeEffect",
    new[] { typeof(ModuleWaterfallFX), typeof(bool), typeof(bool) });
   MethodInfo shineFixRenderer = Required(shineType, "PatchRenderer",
    new[] { typeof(string), typeof(Renderer), typeof(bool), typeof(bool) });
   // Cached in a static field before the patches go in, so the postfix never reads a null field.
   effectRenderers = AccessTools.DeclaredField(typeof(WaterfallEffect), "effectRenderers");
   if (effectRenderers == null || effectRenderers.FieldType != typeof(List<Renderer>)
    || initializeEffect.ReturnType != typeof(bool) || shineFixRenderer.ReturnType != typeof(void))
    throw new InvalidOperationException("Unexpected renderer ownership contract.");
   Harmony shield = new Harmony(ShineFixOwner);
   shield.Patch(initializeEffect, postfix: Hook("RecordPlumeRenderers"));
   shield.Patch(shineFixRenderer, prefix: Hook("AllowShineFixRenderer"));
   SceneManager.sceneUnloaded += RetireDestroyedPlumeRenderers;
   Debug.Log("[RALNOTRA Waterfall] ShineFix leaves existing plume materials with Waterfall.");
  }

  /// <summary>
  /// Reflected field of WaterfallEffect, read by RecordPlumeRenderers; it is assigned only in
  /// ShieldPlumeMaterialsFromShineFix.
  /// </summary>
  static FieldInfo effectRenderers;

  /// <summary>
  /// Postfix on InitializeEffect, where __result is its return value. Only effects that initialized
  /// successfully have their renderers recorded, and null renderers are skipped.
  /// </summary>
  static void RecordPlumeRenderers(WaterfallEffect __instance, bool __result)
  {
   if (!__result) return;
   foreach (Renderer renderer in (List<Renderer>)effectRenderers.GetValue(__instance))
    if (renderer != null) PlumeRenderers.Record(renderer.GetInstanceID(), renderer);
  }

  /// <summary>
  /// Prefix on PatchRenderer, where __1 is its second argument. Returning false skips ShineFix's
  /// method for recorded plume renderers. A true null reference is allowed through without calling
  /// GetInstanceID.
  /// </summary>
  static bool AllowShineFixRenderer(Renderer __1)
  {
   return ReferenceEquals(__1, null)
    || !PlumeRenderers.Contains(__1.GetInstanceID(), __1);
  }

  /// <summary>
  /// The cast plus == uses Unity's equality, so both collected targets (null) and destroyed
  /// renderers count as dead. The unloaded scene itself is ignored.
  /// </summary>
  static void RetireDestroyedPlumeRenderers(Scene scene)
  {
   PlumeRenderers.RemoveDead(renderer => (Renderer)renderer == null);
  }

  /// <summary>
  /// DeclaredMethod searches only the given type, not its bases, and a null signature means lookup
  /// by name alone. A method with no IL body cannot be transpiled, so it counts as missing too.
  /// </summary>
  static MethodInfo Required(Type type, string name, Type[] signature = null)
  {
   MethodInfo method = AccessTools.DeclaredMethod(type, name, signature);
   if (method == null || method.GetMethodBody() == null)
    throw new MissingMethodException(type.FullName, name);
   return method;
  }

  /// <summary>
  /// Resolves a static method of this class by name, for use as a patch.
  /// </summary>
  static HarmonyMethod Hook(string name)
  {
   return new HarmonyMethod(typeof(WaterfallCompatibility), name);
  }

  /// <summary>
  /// The transpilers are first run as a dry pass over the original IL, so a call-count mismatch
  /// throws before anything is patched. Only then, and only when EffectsEnabled is true, are the
  /// real patches applied. A generic dispatch method is closed over EffectIntegrator.
  /// </summary>
  static void BindBatch()
  {
   Type type = typeof(WaterfallEffect);
   MethodInfo update = Required(type, "Update", new[] { typeof(ulong).MakeByRefType() });
   MethodInfo dispatch = Required(type, "UpdateIntegratorArray");
   if (dispatch.IsGenericMethodDefinition)
    dispatch = dispatch.MakeGenericMethod(typeof(EffectIntegrator));
   MethodInfo intensity = Required(type, "UpdateIntegratorArray_TestIntensity");
   MethodInfo apply = Required(typeof(EffectFloatIntegrator), "Apply", Type.EmptyTypes);
   List<CodeInstruction> sourceUpdate = PatchProcessor.GetOriginalInstructions(update);
   // Rewriting the dispatch methods would miss updates if Update did not call both of them.
   if (!sourceUpdate.Any(i => i.Calls(dispatch)) || !sourceUpdate.Any(i => i.Calls(intensity)))
    throw new InvalidOperationException("Unexpected Waterfall integrator dispatch.");
   RewriteDispatch(PatchProcessor.GetOriginalInstructions(dispatch));
   RewriteDispatch(PatchProcessor.GetOriginalInstructions(intensity));
   RewriteApply(PatchProcessor.GetOriginalInstructions(apply));
   if (MaterialBatchRuntime.EffectsEnabled)
   {
    MaterialBatchRuntime.BindNativeBridge();
    Harmony harmony = new Harmony(BatchOwner);
    harmony.Patch(dispatch, transpiler: Hook("RewriteDispatch"));
    harmony.Patch(intensity, transpiler: Hook("RewriteDispatch"));
    harmony.Patch(apply, transpiler: Hook("RewriteApply"));
    // The finalizer runs even when Update throws, so EndEffect always balances a BeginEffect whose
    // prefix ran.
    harmony.Patch(update, prefix: Hook("BeginEffect"), finalizer: Hook("EndEffect"));
    MaterialBatchRuntime.BindSceneLifecycle();
    Debug.Log("[RALNOTRA Waterfall] Material batch hooks installed.");
   }
   Available = true;
  }

  /// <summary>
  /// Scans top-level, non-generic Waterfall types for constructors plus Init, Initialize or
  /// InitializeEffect methods whose IL reads Renderer.material. It requires InitializeEffect among
  /// them and at least four sites in total.
  /// </summary>
  static void BindLifetime()
  {
   if (!MaterialBatchRuntime.EffectsEnabled) return;
   Type effectType = typeof(WaterfallEffect);
   MethodInfo initialize = Required(effectType, "InitializeEffect",
    new[] { typeof(ModuleWaterfallFX), typeof(bool), typeof(bool) });
   if (initialize.ReturnType != typeof(bool))
    throw new InvalidOperationException("Unexpected Waterfall initialization return type.");
   MethodInfo cleanup = Required(effectType, "CleanupEffect", Type.EmptyTypes);
   MethodInfo destroy = Required(typeof(ModuleWaterfallFX), "OnDestroy", Type.EmptyTypes);
   MethodInfo getter = AccessTools.PropertyGetter(typeof(Renderer), "material");
   const BindingFlags members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
    | BindingFlags.Static | BindingFlags.DeclaredOnly;
   MethodBase[] sites = effectType.Assembly.GetTypes()
    .Where(type => !type.IsNested && !type.ContainsGenericParameters)
    .SelectMany(type => type.GetConstructors(members).Cast<MethodBase>()
     .Concat(type.GetMethods(members)
      .Where(method => method == initialize || method.Name == "Init" || method.Name == "Initialize")))
    .Where(method => !method.ContainsGenericParameters && method.GetMethodBody() != null)
    .Where(method => PatchProcessor.GetOriginalInstructions(method).Any(i => i.Calls(getter))).ToArray();
   if (!sites.Contains(initialize) || sites.Length < 4)
    throw new InvalidOperationException("Unexpected Waterfall material initialization sites.");
   Harmony harmony = new Harmony(LifetimeOwner);
   // Every site found is transpiled, so its material reads go through GetMaterial.
   foreach (MethodBase site in sites)
    harmony.Patch(site, transpiler: Hook("RewriteMaterialGetter"));
   // The prefix hands the effect to the finalizer through __state. Success means that no exception
   // was thrown and the method returned true.
   harmony.Patch(initialize, prefix: Hook("BeginInitialization"), finalizer: Hook("EndInitialization"));
   harmony.Patch(cleanup, postfix: Hook("AfterCleanup"));
   harmony.Patch(destroy, prefix: Hook("BeforeDestroy"));
   LifetimeInstalled = true;
   Debug.Log("[RALNOTRA Waterfall] Material cleanup hooks installed.");
  }

  /// <summary>
  /// There is no dry run here: a missing or repeated call makes Single throw inside a transpiler,
  /// which fails Patch and sends Initialize to its rollback.
  /// </summary>
  static void BindNumericLoops()
  {
   if (!MaterialBatchRuntime.EffectsEnabled) return;
   Harmony harmony = new Harmony(NumericOwner);
   MethodInfo scalar = Required(typeof(EffectIntegrator_Float), "Update", Type.EmptyTypes);
   MethodInfo vector = Required(typeof(EffectIntegrator_Vector3), "Update", Type.EmptyTypes);
   harmony.Patch(scalar, transpiler: Hook("RewriteFloatLoop"));
   harmony.Patch(vector, transpiler: Hook("RewriteVectorLoop"));
   Debug.Log("[RALNOTRA Waterfall] Single-element numeric loops installed.");
  }

  /// <summary>
  /// __state stays false if the prefix did not run, which lets EndEffect skip an unmatched
  /// EndEffect call.
  /// </summary>
  static void BeginEffect(out bool __state)
  {
   MaterialBatchRuntime.BeginEffect();
   __state = true;
  }

  static void EndEffect(bool __state)
  {
   if (__state) MaterialBatchRuntime.EndEffect();
  }

  static void BeginInitialization(WaterfallEffect __instance, out WaterfallEffect __state)
  {
   __state = WaterfallMaterialLifetime.BeginInitialization(__instance);
  }

  static void EndInitialization(WaterfallEffect __state, bool __result, Exception __exception)
  {
   WaterfallMaterialLifetime.EndInitialization(__state, __exception == null && __result);
  }

  static void AfterCleanup(WaterfallEffect __instance)
  {
   WaterfallMaterialLifetime.ReleaseEffect(__instance);
  }

  static void BeforeDestroy(ModuleWaterfallFX __instance)
  {
   WaterfallMaterialLifetime.ReleaseModule(__instance);
  }

  /// <summary>
  /// Expects exactly one virtual call to EffectIntegrator.Update. The integrator already on the
  /// stack becomes UpdateIntegrator's first argument. The same method also serves as the dry run in
  /// BindBatch.
  /// </summary>
  static List<CodeInstruction> RewriteDispatch(IEnumerable<CodeInstruction> instructions)
  {
   List<CodeInstruction> code = instructions.ToList();
   Replace(code,
    AccessTools.DeclaredMethod(typeof(EffectIntegrator), "Update", Type.EmptyTypes),
    AccessTools.DeclaredMethod(typeof(MaterialBatchRuntime), "UpdateIntegrator"),
    1);
   return code;
  }

  /// <summary>
  /// Integrate is matched as a static call, so IntegrateScalars keeps the same stack layout, with
  /// the enum mode passed as its underlying int.
  /// </summary>
  static IEnumerable<CodeInstruction> RewriteFloatLoop(IEnumerable<CodeInstruction> instructions)
  {
   List<CodeInstruction> code = instructions.ToList();
   ReplaceCopy(code, typeof(float));
   MethodInfo integrate = AccessTools.DeclaredMethod(typeof(EffectIntegrator), "Integrate",
    new[] { typeof(EffectModifierMode), typeof(float[]), typeof(float[]) });
   MethodInfo replacement = AccessTools.DeclaredMethod(typeof(WaterfallNumericKernels), "IntegrateScalars");
   ReplaceStatic(code, integrate, replacement);
   return code;
  }

  static IEnumerable<CodeInstruction> RewriteVectorLoop(IEnumerable<CodeInstruction> instructions)
  {
   List<CodeInstruction> code = instructions.ToList();
   ReplaceCopy(code, typeof(Vector3));
   return code;
  }

  /// <summary>
  /// Replaces the three-argument Array.Copy with CopyInitialValues closed over the element type.
  /// </summary>
  static void ReplaceCopy(List<CodeInstruction> code, Type element)
  {
   MethodInfo copy = AccessTools.DeclaredMethod(typeof(Array), "Copy",
    new[] { typeof(Array), typeof(Array), typeof(int) });
   MethodInfo replacement = AccessTools.DeclaredMethod(
    typeof(WaterfallNumericKernels), "CopyInitialValues").MakeGenericMethod(element);
   ReplaceStatic(code, copy, replacement);
  }

  /// <summary>
  /// Single throws when the call appears zero times or more than once. Only the operand changes,
  /// because both methods are called statically.
  /// </summary>
  static void ReplaceStatic(List<CodeInstruction> code, MethodInfo original, MethodInfo replacement)
  {
   CodeInstruction call = code.Single(instruction =>
    instruction.opcode == OpCodes.Call && instruction.Calls(original));
   call.operand = replacement;
  }

  /// <summary>
  /// Expects exactly two SetFloat calls and one enabled setter. In each, the receiver on the stack
  /// becomes the replacement's first argument.
  /// </summary>
  static List<CodeInstruction> RewriteApply(IEnumerable<CodeInstruction> instructions)
  {
   List<CodeInstruction> code = instructions.ToList();
   Replace(code, AccessTools.DeclaredMethod(typeof(Material), "SetFloat", new[] { typeof(int), typeof(float) }),
    AccessTools.DeclaredMethod(typeof(MaterialBatchRuntime), "SetFloat"), 2);
   Replace(code, AccessTools.PropertySetter(typeof(Renderer), "enabled"),
    AccessTools.DeclaredMethod(typeof(MaterialBatchRuntime), "SetRendererEnabled"), 1);
   return code;
  }

  /// <summary>
  /// A null expected count accepts any nonzero number of material reads.
  /// </summary>
  static IEnumerable<CodeInstruction> RewriteMaterialGetter(IEnumerable<CodeInstruction> instructions)
  {
   List<CodeInstruction> code = instructions.ToList();
   Replace(code, AccessTools.PropertyGetter(typeof(Renderer), "material"),
    AccessTools.DeclaredMethod(typeof(WaterfallMaterialLifetime), "GetMaterial"), null);
   return code;
  }

  /// <summary>
  /// Matches only Callvirt instructions, so plain calls to the same method are left alone. It
  /// throws when nothing matched, or when an expected count is given and differs.
  /// </summary>
  static void Replace(List<CodeInstruction> code, MethodInfo original, MethodInfo replacement, int? expected)
  {
   int count = 0;
   foreach (CodeInstruction instruction in code)
    if (instruction.opcode == OpCodes.Callvirt && instruction.Calls(original))
    {
     // A static replacement needs call rather than callvirt, and the receiver already pushed
     // becomes its first argument.
     instruction.opcode = OpCodes.Call;
     instruction.operand = replacement;
     count++;
    }
   if (count == 0 || expected.HasValue && count != expected.Value)
    throw new InvalidOperationException("Unexpected call count for " + original);
  }
 }

 public static class WaterfallNumericKernels
 {
  /// <summary>
  /// The fast path applies only when the length and both array lengths are all 1. For example,
  /// source length 1, destination length 2 and length 1 fall through to Array.Copy and keep its
  /// checks.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(
   System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static void CopyInitialValues<T>(T[] source, T[] destination, int length)
  {
   if (length == 1 && source.Length == 1 && destination.Length == 1)
   {
    destination[0] = source[0];
    return;
   }
   Array.Copy(source, destination, length);
  }

  /// <summary>
  /// Mode 0 assigns, 1 adds, 2 subtracts and 3 multiplies; any other mode leaves items unchanged.
  /// For example, items {2}, modifiers {3} and mode 3 give {6}. Arrays that are not both of length
  /// 1 go to IntegrateArrays.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(
   System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
  public static void IntegrateScalars(int mode, float[] items, float[] modifiers)
  {
   if (items.Length == 1 && modifiers.Length == 1)
   {
    switch (mode)
    {
     case 0: items[0] = modifiers[0]; return;
     case 1: items[0] += modifiers[0]; return;
     case 2: items[0] -= modifiers[0]; return;
     case 3: items[0] *= modifiers[0]; return;
     default: return;
    }
   }
   IntegrateArrays(mode, items, modifiers);
  }

  /// <summary>
  /// Works over the shorter length. For example, with 4 items and 3 modifiers, items[3] is left
  /// untouched.
  /// </summary>
  public static void IntegrateArrays(int mode, float[] items, float[] modifiers)
  {
   int length = Math.Min(items.Length, modifiers.Length);
   switch (mode)
   {
    case 0: for (int i = 0; i < length; i++) items[i] = modifiers[i]; return;
    case 1: for (int i = 0; i < length; i++) items[i] += modifiers[i]; return;
    case 2: for (int i = 0; i < length; i++) items[i] -= modifiers[i]; return;
    case 3: for (int i = 0; i < length; i++) items[i] *= modifiers[i]; return;
    default: return;
   }
  }
 }
}
