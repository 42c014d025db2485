/*
 * Treats only the key Rendering.ShaderConstantUpdates as enabled, and any other key as off.
 */
namespace KerbalOverEngineering.Options {
	public static class Settings {
		public static bool Enabled(string key) {
			return key == "Rendering.ShaderConstantUpdates";
		}
	}
}
