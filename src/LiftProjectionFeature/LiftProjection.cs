/*
 * Replaces the plane projection of the lift vector inside the flight integrator's aero lift method
 * with an inlined computation, by rewriting that method's instructions through a Harmony
 * transpiler. Install checks that the stock instruction pattern is present and that no other patch
 * touches the involved methods, and SetEnabled then adds or removes the transpiler. An optional
 * verification mode compares the first 4096 results bit for bit against the stock call and
 * permanently reverts to stock on the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

internal static class LiftProjectionMath {
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	internal static Vector3 Project(Vector3 v, Vector3 drag) {
		float nx = -drag.x, ny = -drag.y, nz = -drag.z;
		float d = nx * nx + ny * ny + nz * nz;
		if (d < Mathf.Epsilon) return v;
		float dot = v.x * nx + v.y * ny + v.z * nz;
		// A unit-length normal lets the division be skipped.
		if (d == 1f) return new Vector3(v.x - nx * dot, v.y - ny * dot, v.z - nz * dot);
		return new Vector3(v.x - nx * dot / d, v.y - ny * dot / d, v.z - nz * dot / d);
	}
}

public static class LiftProjectionFeature {
	const string Owner = "quamevik.stock.lift-projection";
	private static Harmony harmony;
	private static MethodInfo target;
	private static bool enabled;
	private static bool verify;
	private static bool rejected;
	private static int checkedVectors;
	private static readonly MethodInfo StockProject =
		AccessTools.DeclaredMethod(typeof(Vector3), "ProjectOnPlane");
	private static readonly MethodInfo StockNegation =
		AccessTools.DeclaredMethod(typeof(Vector3), "op_UnaryNegation");
	private static readonly MethodInfo StockDot =
		AccessTools.DeclaredMethod(typeof(Vector3), "Dot");

	public static string Install() {
		target = AccessTools.DeclaredMethod(typeof(FlightIntegrator), "ApplyAeroLift",
			new[] { typeof(Part), typeof(Rigidbody), typeof(ForceMode) });
		// All four methods must resolve, and none may already carry patches from any owner.
		if (target == null || StockProject == null || StockNegation == null || StockDot == null)
			return "Aero projection methods unavailable";
		foreach (MethodInfo method in new[] { target, StockProject, StockNegation, StockDot })
			if (Harmony.GetPatchInfo(method) != null) return "Aero projection already owned";
		List<CodeInstruction> body = PatchProcessor.GetOriginalInstructions(target);
		// The Harmony instance is created only after the pattern matches, so SetEnabled must not
		// be called unless Install returned "Installed".
		if (FindProjection(body) < 0) return "Unrecognized stock lift sequence";
		harmony = new Harmony(Owner);
		verify = Environment.GetEnvironmentVariable("QUAMEVIK_VERIFY_LIFT_PROJECTION") == "1";
		return "Installed";
	}

	public static void SetEnabled(bool value) {
		if (enabled == value) return;
		if (value) harmony.Patch(target,
			transpiler: new HarmonyMethod(typeof(LiftProjectionFeature), "Rewrite"));
		else harmony.Unpatch(target, HarmonyPatchType.Transpiler, Owner);
		enabled = value;
	}

	private static int FindProjection(List<CodeInstruction> body) {
		FieldInfo drag = AccessTools.DeclaredField(typeof(Part), "dragVectorDir");
		// Requires exactly one ProjectOnPlane call, preceded by loading a local, the part, and
		// dragVectorDir, then negation, dup and pop.
		int call = body.FindIndex(i => i.Calls(StockProject));
		if (drag == null || call < 6 || call != body.FindLastIndex(i => i.Calls(StockProject)) ||
			body[call - 6].opcode != OpCodes.Ldloc_1 || body[call - 5].opcode != OpCodes.Ldarg_1 ||
			!body[call - 4].LoadsField(drag) || !body[call - 3].Calls(StockNegation) ||
			body[call - 2].opcode != OpCodes.Dup || body[call - 1].opcode != OpCodes.Pop)
			return -1;
		// Removed instructions must carry no labels or exception blocks, or branches into them
		// would lose their target.
		for (int i = call - 3; i <= call; i++)
			if (body[i].labels.Count != 0 || body[i].blocks.Count != 0) return -1;
		// Returns the index of the negation call.
		return call - 3;
	}

	private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> original) {
		var body = new List<CodeInstruction>(original);
		int first = FindProjection(body);
		if (first < 0) return body;
		var replacement = verify
			? AccessTools.DeclaredMethod(typeof(LiftProjectionFeature), "ProjectVerified")
			: AccessTools.DeclaredMethod(typeof(LiftProjectionMath), nameof(LiftProjectionMath.Project));
		// Drops the negation, dup, pop and stock call, leaving the un-negated drag on the stack
		// for the two-argument replacement.
		body.RemoveRange(first, 4);
		body.Insert(first, new CodeInstruction(OpCodes.Call, replacement));
		return body;
	}

	/// <summary>
	/// Reinterprets the float's raw bits, so 0 versus -0 or differing NaN payloads count as
	/// mismatches.
	/// </summary>
	unsafe private static int Bits(float value) { return *(int*)&value; }

	private static Vector3 ProjectVerified(Vector3 vector, Vector3 drag) {
		if (rejected) return Vector3.ProjectOnPlane(vector, -drag);
		Vector3 fast = LiftProjectionMath.Project(vector, drag);
		// After 4096 matching results, checking stops and the fast path runs unchecked.
		if (checkedVectors >= 4096) return fast;
		Vector3 stock = Vector3.ProjectOnPlane(vector, -drag);
		if (Bits(fast.x) != Bits(stock.x) || Bits(fast.y) != Bits(stock.y) ||
			Bits(fast.z) != Bits(stock.z)) {
			// The rejection stays latched, so every later call uses the stock projection.
			rejected = true;
			Debug.LogError("[QUAMEVIK LiftProjection] Arithmetic mismatch. Falling back to stock.");
			return stock;
		}
		if (++checkedVectors == 4096) Debug.Log("[QUAMEVIK LiftProjection] 4096 live bit-identical projections");
		return fast;
	}
}
