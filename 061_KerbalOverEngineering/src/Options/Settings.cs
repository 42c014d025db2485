/*
 * Reports only the exact key Rendering.ShadowDrawBatching as enabled.
 */
namespace KerbalOverEngineering.Options {
    public static class Settings {
        public static bool Enabled(string key) { return key == "Rendering.ShadowDrawBatching"; }
    }
}
