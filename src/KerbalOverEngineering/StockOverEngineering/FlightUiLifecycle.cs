/*
 * Makes the UI scene-change callback destroy its objects at once instead of at the end of the
 * frame. Awake loads Harmony and patches UIMasterController.OnSceneChange with a transpiler that
 * sends its two Object.Destroy calls to DestroySceneUi. DestroySceneUi counts each destruction for
 * the report at quit. The component destroys itself after the attempt, since the patch and the
 * counter are static.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace StockOverEngineering {

/// <summary>
/// Created once, as soon as the game starts.
/// </summary>
[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class FlightUiLifecycle : MonoBehaviour {
  const string Owner = "StockOverEngineering.Stock.FlightUiLifecycle";
  static int destroyed;
  void Awake() {
    if (!Quamevik.Menu.StartupOptions.Enabled("loading")) {
      Quamevik.Menu.StartupOptions.Disarm(this);
      return;
    }
    string harmony = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "000_Harmony", "0Harmony.dll");
    try {
      System.Reflection.Assembly.LoadFrom(harmony);
      Install();
      Debug.Log("[StockOverEngineering] flight-ui-lifecycle Installed");
      Application.quitting += Report;
    } catch (Exception error) {
      Debug.LogWarning("[StockOverEngineering] flight-ui-lifecycle unavailable: " + error.Message);
    }
    // Runs whether or not the install succeeded, because neither the patch nor the quit handler
    // needs the component.
    Destroy(this);
  }

  static void Install() {
    // Only the game assembly with exactly this module version id is patched.
    if (typeof(KSP.UI.UIMasterController).Module.ModuleVersionId != new System.Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
      throw new NotSupportedException("UI scene cleanup has not been reviewed for this game assembly");
    var callback = AccessTools.DeclaredMethod(typeof(KSP.UI.UIMasterController), "OnSceneChange");
    if (callback == null || Harmony.GetPatchInfo(callback) != null)
      throw new NotSupportedException("UI scene cleanup unavailable or already patched");

    var harmony = new Harmony(Owner);
    try {
      harmony.Patch(callback, transpiler: new HarmonyMethod(typeof(FlightUiLifecycle), "Rewrite"));
    } catch {
      // If Patch fails, everything under this id is removed before the error reaches Awake.
      harmony.UnpatchAll(Owner);
      throw;
    }
  }

  static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source) {
    var destroy = AccessTools.DeclaredMethod(typeof(UnityEngine.Object), "Destroy", new[] { typeof(UnityEngine.Object) });
    var replacement = AccessTools.DeclaredMethod(typeof(FlightUiLifecycle), "DestroySceneUi");
    var output = new List<CodeInstruction>();
    int rewritten = 0;
    foreach (CodeInstruction input in source) {
      var instruction = new CodeInstruction(input);
      if (instruction.Calls(destroy)) {
        // DestroySceneUi takes the same single Object argument, so changing the call target leaves
        // the stack as it was.
        instruction.opcode = OpCodes.Call;
        instruction.operand = replacement;

        rewritten++;
      }
      output.Add(instruction);
    }
    // Any count other than two throws, so Patch fails and the body is left unchanged.
    if (rewritten != 2)
      throw new NotSupportedException("Expected tooltip and canvas destruction in the scene-change callback");
    return output;
  }

  static void DestroySceneUi(UnityEngine.Object value) {
    // Unity's null comparison also skips objects that are already destroyed.
    if (value == null)
      return;
    UnityEngine.Object.DestroyImmediate(value);
    destroyed++;
  }

  static void Report() {
    Debug.Log("[StockOverEngineering] flight-ui-lifecycle destroyed=" + destroyed);
  }
}
} // namespace StockOverEngineering
