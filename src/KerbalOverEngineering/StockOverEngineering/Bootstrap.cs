/*
 * Loads Harmony, then uses reflection to install each enabled module listed in
 * PluginData/modules.tsv. Each tab-separated line gives the module name, its payload assembly and
 * the type to load. It also gives an optional native feature file, an optional data file passed to
 * Install, and optionally an environment variable with its value. The static Install returns a
 * status string, which picks the log level and decides whether SetEnabled(true) follows. A failure
 * in one module is logged and the loop goes on.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace StockOverEngineering {
/// <summary>
/// Runs once, when the main menu first loads.
/// </summary>
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public sealed class Bootstrap : MonoBehaviour {
  void Awake() {
    var assembly = typeof(Bootstrap).Assembly;
    // Goes up two levels, from the assembly file to its folder and then to that folder's parent,
    // which holds PluginData.
    string pluginDirectory = Path.GetDirectoryName(Path.GetDirectoryName(assembly.Location));
    string dataDirectory = Path.Combine(pluginDirectory, "PluginData");
    string payloadDirectory = Path.Combine(dataDirectory, "Payloads");
    string harmony = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "000_Harmony", "0Harmony.dll");
    // Without Harmony, no module is attempted.
    if (!File.Exists(harmony)) {
      Debug.LogWarning("[StockOverEngineering] Harmony is required");
      return;
    }
    Assembly.LoadFrom(harmony);
    foreach (string line in Quamevik.Menu.StartupOptions.EnabledModules(Path.Combine(dataDirectory, "modules.tsv"))) {
      string[] fields = line.Split('\t');
      string name = fields[0];
      try {
        var module = Assembly.LoadFrom(Path.Combine(payloadDirectory, fields[1]));
        var type = module.GetType(fields[2], true);
        /*
         * Scope the inherited optional value and original setting to
         * each module's installer alone.
         */
        string oldFeature = Environment.GetEnvironmentVariable("RALNOTRA_STOCK_NATIVE_FEATURE");
        // Fields 5 and 6 are read only when the line has more than six fields; otherwise no extra
        // variable is set.
        string deferredVariable = fields.Length > 6 ? fields[5] : "";
        string deferredValue = deferredVariable.Length == 0
          ? null : Environment.GetEnvironmentVariable(deferredVariable);
        string result;
        try {
          if (fields[3].Length != 0)
            Environment.SetEnvironmentVariable("RALNOTRA_STOCK_NATIVE_FEATURE",
              Path.Combine(payloadDirectory, fields[3]));
          if (deferredVariable.Length != 0)
            Environment.SetEnvironmentVariable(deferredVariable, fields[6]);
          object[] arguments = fields[4].Length == 0
            ? null : new object[] { Path.Combine(dataDirectory, fields[4]) };
          result = (string)type.GetMethod("Install").Invoke(null, arguments);
        } finally {
          Environment.SetEnvironmentVariable("RALNOTRA_STOCK_NATIVE_FEATURE", oldFeature);
          if (deferredVariable.Length != 0)
            Environment.SetEnvironmentVariable(deferredVariable, deferredValue);
        }
        // An exact "Installed" result with no data file argument also enables the module. A longer
        // result that merely starts with "Installed" is only logged.
        if (result == "Installed" && fields[4].Length == 0)
          type.GetMethod("SetEnabled").Invoke(null, new object[] { true });
        // scene-lifetime counts as installed when its result reports both MapView and StageGroup
        // as installed.
        if (result.StartsWith("Installed", StringComparison.Ordinal) ||
            (name == "scene-lifetime" && result.Contains("MapView: Installed") &&
             result.Contains("StageGroup: Installed")))
          Debug.Log("[StockOverEngineering] " + name + " " + result);
        else
          Debug.LogWarning("[StockOverEngineering] " + name + " " + result);
      } catch (Exception error) {
        Debug.LogError("[StockOverEngineering] " + name + " failed: " + error);
      }
    }
  }
}
} // namespace StockOverEngineering
