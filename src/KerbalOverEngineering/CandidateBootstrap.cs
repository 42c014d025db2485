/*
 * At game start, if the rendering startup option is on, it creates a persistent object hosting the
 * shader constant Bootstrap and destroys itself. Otherwise it passes itself to
 * StartupOptions.Disarm.
 */
using Quamevik.Menu;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class CandidateBootstrap : MonoBehaviour {
	public void Awake() {
		if (!StartupOptions.Enabled("rendering")) { StartupOptions.Disarm(this); return; }
		GameObject owner = new GameObject("RALNOTRA " + typeof(KerbalOverEngineering.ShaderConstants.Bootstrap).FullName);
		Object.DontDestroyOnLoad(owner);
		owner.AddComponent<KerbalOverEngineering.ShaderConstants.Bootstrap>();
		Destroy(gameObject);
	}
}
