/*
 * Removes a block of velocity-over-lifetime reads and curve constant writes from
 * PrefabParticleFX.OnEvent with a Harmony transpiler, once SHA-256 hashes of the Unity player, the
 * particle module assembly and the method's IL match fixed values. Install only checks the target
 * and records it, SetEnabled(true) applies the patch, and SetEnabled(false) removes this owner's
 * transpiler. Rewrite takes the 185-instruction body down to 140. If an environment switch is set,
 * RewriteLifetime then turns 24 lifetime instructions into 12, giving 128. A second switch inserts
 * a call that counts passes through the cut point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;

public static class PrefabFxDiscardedVelocityFeature {
	const string Owner = "quamevik.stock.prefab-fx-discarded-velocity";
	const string PlayerHash = "E661981F033E2F1D32DB6E44D43C0E0C1783B4CB3115CAF393E7722673473317";
	const string ParticleModuleHash = "7619B5D776A37422110011CDC00FDC162753FD684E224638B5B0EE07F07952B4";
	const string MethodHash = "CF3E8DCAB9598841EBF919559282B66FEE698B4ED3EF8A3CDD81C94901707005";
	/// <summary>
	/// Start is inclusive and End exclusive, so 45 instructions are cut: 185 - 45 = 140, the count
	/// that RewriteInstalled checks for.
	/// </summary>
	const int Start = 136, End = 181;
	static MethodInfo target;
	static Harmony harmony;
	static bool enabled, trackApplications, constructLifetime;
	static long applications;

	public static string Install() { return InstallForPlayer(Path.Combine(Path.GetDirectoryName(Application.dataPath), "UnityPlayer.dll")); }
	public static string InstallForPlayer(string playerPath) {
		// A missing file fails the hash check, so nothing gets recorded unless both files exist
		// and match.
		if (!FileMatches(playerPath, PlayerHash) || !FileMatches(typeof(ParticleSystem).Assembly.Location, ParticleModuleHash))
			return "Unrecognized Unity particle getter implementation";
		var original = AccessTools.DeclaredMethod(typeof(PrefabParticleFX), "OnEvent", new Type[] { typeof(float) });
		// Install stops if any Harmony owner, this one included, already patches OnEvent, or if a
		// Unity member the rewrite relies on is patched or cannot be found.
		if (original == null || IsPatched(original) || HasOtherGetterPatches()) return "Prefab effect method missing or owned by another plugin";
		using (var sha = SHA256.Create()) if (Hex(sha.ComputeHash(original.GetMethodBody().GetILAsByteArray())) != MethodHash) return "Unrecognized prefab effect method";
		var body = PatchProcessor.GetOriginalInstructions(original);
		if (!Matches(body)) return "Unrecognized discarded transform block";
		constructLifetime = Environment.GetEnvironmentVariable("QUAMEVIK_PREFAB_FX_LIFETIME") == "1";
		// This dry run on a copy must reach 128 instructions; a failed lifetime match leaves 140,
		// so it is rejected here and not during patching.
		if (constructLifetime && RewriteLifetime(new List<CodeInstruction>(Rewrite(body))).Count != 128) return "Unrecognized prefab lifetime writes";
		target = original;
		harmony = new Harmony(Owner);
		// Both switches are read only here, so changing them takes effect only on a later Install.
		trackApplications = Environment.GetEnvironmentVariable("QUAMEVIK_PREFAB_FX_TRACK") == "1";
		return "Installed";
	}
	public static void SetEnabled(bool value) {
		// Repeated calls with the same value do nothing, so Unpatch never runs while disabled.
		if (enabled == value) return;
		if (value) {
			// The checks run again at enable time, which also throws if Install never succeeded.
			if (target == null || IsPatched(target) || HasOtherGetterPatches()) throw new InvalidOperationException("The stock prefab effect is unavailable");
			harmony.Patch(target, transpiler:new HarmonyMethod(typeof(PrefabFxDiscardedVelocityFeature), "RewriteInstalled"));
		} else harmony.Unpatch(target, HarmonyPatchType.Transpiler, Owner);
		enabled = value;
	}
	public static string Backend() { return !constructLifetime ? "Prefab velocity reads removed" : "Prefab velocity reads removed; two-constant lifetime constructed directly"; }
	public static long Applications() { return applications; }
	public static long[] ReadCounters() { return new long[4]; }
	static void CountApplication() { applications++; }
	/// <summary>
	/// Any owner counts, so a patch this class applied itself also reads as patched.
	/// </summary>
	static bool IsPatched(MethodBase method) { var info = Harmony.GetPatchInfo(method); return info != null && info.Owners.Count > 0; }
	static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
	static bool FileMatches(string path, string expected) { if (!File.Exists(path)) return false; using (var sha=SHA256.Create()) using (var stream=File.OpenRead(path)) return Hex(sha.ComputeHash(stream))==expected; }
	static bool HasOtherGetterPatches() {
		var particle = typeof(ParticleSystem.VelocityOverLifetimeModule); var curve = typeof(ParticleSystem.MinMaxCurve);
		MethodBase[] bases = {AccessTools.PropertyGetter(typeof(ParticleSystem), "velocityOverLifetime"), AccessTools.PropertyGetter(particle, "x"), AccessTools.PropertyGetter(particle, "y"), AccessTools.PropertyGetter(particle, "z"), AccessTools.DeclaredMethod(particle, "get_x_Injected"), AccessTools.DeclaredMethod(particle, "get_y_Injected"), AccessTools.DeclaredMethod(particle, "get_z_Injected"), AccessTools.PropertySetter(curve, "constant"), AccessTools.PropertyGetter(typeof(ParticleSystem.MainModule), "startLifetime"), AccessTools.DeclaredMethod(typeof(ParticleSystem.MainModule), "get_startLifetime_Injected"), AccessTools.PropertySetter(curve, "constantMin"), AccessTools.PropertySetter(curve, "constantMax"), AccessTools.PropertySetter(curve, "mode"), AccessTools.DeclaredConstructor(curve, new Type[] { typeof(float), typeof(float) }, false)};
		// A member that cannot be found is treated like a foreign patch and blocks install.
		foreach (var m in bases) if (m == null || IsPatched(m)) return true;
		return false;
	}

	internal static bool Matches(List<CodeInstruction> body) {
		var particle = typeof(ParticleSystem.VelocityOverLifetimeModule); var curve = typeof(ParticleSystem.MinMaxCurve);
		// Fixed indices tie the match to one exact IL layout; any shift makes the rewrite a no-op.
		if (body.Count != 185
			|| !body[135].StoresField(AccessTools.DeclaredField(typeof(PrefabParticleFX), "speedPower"))
			|| !body[138].Calls(AccessTools.PropertyGetter(typeof(ParticleSystem), "velocityOverLifetime"))
			|| !body[143].Calls(AccessTools.PropertyGetter(particle, "x"))
			|| !body[148].Calls(AccessTools.PropertyGetter(particle, "y"))
			|| !body[153].Calls(AccessTools.PropertyGetter(particle, "z"))
			|| !body[164].Calls(AccessTools.PropertySetter(curve, "constant"))
			|| !body[172].Calls(AccessTools.PropertySetter(curve, "constant"))
			|| !body[180].Calls(AccessTools.PropertySetter(curve, "constant"))
			|| !body[183].Calls(AccessTools.DeclaredMethod(typeof(ParticleSystem), "Play", Type.EmptyTypes))) return false;
		// No instruction in the cut range may carry a label or exception block, so no branch
		// target or try region is lost.
		for (int i=Start;i<End;i++) if (body[i].labels.Count > 0 || body[i].blocks.Count > 0) return false;
		return true;
	}
	internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> original) {
		var body = new List<CodeInstruction>(original);
		// A body that does not match is returned whole.
		if (Matches(body)) body.RemoveRange(Start, End-Start);
		return body;
	}

	internal static List<CodeInstruction> RewriteLifetime(List<CodeInstruction> body) {
		var curve = typeof(ParticleSystem.MinMaxCurve); var main = typeof(ParticleSystem.MainModule);
		// These indices refer to the 140-instruction body left by Rewrite; on any mismatch the
		// body comes back unchanged.
		if (body.Count != 140 || !body[104].Calls(AccessTools.PropertyGetter(main, "startLifetime")) || !body[114].Calls(AccessTools.PropertySetter(curve, "constantMin")) || !body[121].Calls(AccessTools.PropertySetter(curve, "constantMax")) || !body[124].Calls(AccessTools.PropertySetter(curve, "mode")) || !body[127].Calls(AccessTools.PropertySetter(main, "startLifetime"))) return body;
		for (int i=103;i<=126;i++) if (body[i].labels.Count > 0 || body[i].blocks.Count > 0) return body;
		// Instruction 125 and two five-instruction runs are kept, then the two-float MinMaxCurve
		// constructor is added: 1 + 5 + 5 + 1 = 12 instructions in place of 24.
		var replacement = new List<CodeInstruction> {body[125]}; replacement.AddRange(body.GetRange(109,5)); replacement.AddRange(body.GetRange(116,5)); replacement.Add(new CodeInstruction(OpCodes.Newobj,AccessTools.DeclaredConstructor(curve,new Type[]{typeof(float),typeof(float)},false)));
		body.RemoveRange(103,24); body.InsertRange(103,replacement); return body;
	}
	static IEnumerable<CodeInstruction> RewriteInstalled(IEnumerable<CodeInstruction> original) {
		// If the velocity cut did not apply, the body is returned without the lifetime rewrite or
		// the counter.
		var body = new List<CodeInstruction>(Rewrite(original)); if (body.Count != 140) return body; if (constructLifetime) body = RewriteLifetime(body);
		// After the lifetime rewrite the cut point moves back by 12, so the counter goes in at 124
		// instead of 136.
		if (trackApplications) { int adjust = body.Count == 128 ? 12 : 0; body.Insert(Start-adjust, new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(PrefabFxDiscardedVelocityFeature), "CountApplication"))); }
		return body;
	}
}
