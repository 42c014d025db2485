/*
 * Rewrites the IL of PartBuoyancy.FixedUpdate with a Harmony transpiler so the span that computes
 * the two buoyancy centers is timed, and, when enabled, so its second read of the part transform's
 * position and rotation reuses the first read. Install must run first to create the Harmony
 * instance. SetEnabled, StartCapture and StopCapture each reapply Rewrite, because Rewrite reads
 * the enabled flag and the open capture writer only at patch time. While a capture is open, the
 * patched method calls Record after each center computation to append both pose reads and the
 * resulting centers to a binary file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

public static class BuoyancyPoseFeature {
	const string Id = "modder.research.buoyancy-pose";
	/// <summary>
	/// Records past this count are still counted in records but write nothing.
	/// </summary>
	const int CaptureLimit=32768;
	static MethodInfo target; static Harmony harmony;
	static bool enabled, patchApplied;
	/// <summary>
	/// calls drives one-in-64 sampling; elapsed sums Stopwatch ticks over sampled runs, samples
	/// counts them, and applications counts runs that take the pose-reuse path.
	/// </summary>
	static uint calls; static long samples,elapsed,applications;
	static BinaryWriter capture; static int records;

	public static string Install() {
		target=AccessTools.DeclaredMethod(typeof(PartBuoyancy),"FixedUpdate");
		// GetPatchInfo is non-null once any Harmony patch exists on the method, so an already
		// patched method is refused.
		if(target==null || Harmony.GetPatchInfo(target)!=null)
			return "Stock PartBuoyancy.FixedUpdate is unavailable or owned by another plugin";
		harmony=new Harmony(Id);
		return "Installed";
	}
	public static string Backend(){ return "Managed local reuse of Transform pose within PartBuoyancy.FixedUpdate"; }
	public static long Applications(){ return applications; }
	/// <summary>
	/// The last two slots are always zero.
	/// </summary>
	public static long[] ReadCounters(){ return new[]{ samples, elapsed, 0L, 0L }; }
	public static void SetEnabled(bool value) {
		// Rewrite bakes enabled into the emitted IL, so a changed value needs an unpatch and a
		// fresh transpile; the same value on an applied patch does nothing.
		if(patchApplied && enabled==value) return;
		if(patchApplied) harmony.Unpatch(target,HarmonyPatchType.Transpiler,Id);
		enabled=value; harmony.Patch(target,transpiler:new HarmonyMethod(typeof(BuoyancyPoseFeature),"Rewrite")); patchApplied=true;
	}
	public static void StartCapture(string path) {
		if(capture!=null) throw new InvalidOperationException("Buoyancy pose capture already open");
		// CreateNew makes the open fail if the file already exists.
		capture=new BinaryWriter(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read,65536));
		capture.Write(827543618);
		records=0;
		// Repatching lets Rewrite see the open writer and emit the Record call.
		harmony.Unpatch(target,HarmonyPatchType.Transpiler,Id);
		harmony.Patch(target,transpiler:new HarmonyMethod(typeof(BuoyancyPoseFeature),"Rewrite"));
	}
	public static void StopCapture() {
		capture.Dispose(); capture=null;
		harmony.Unpatch(target,HarmonyPatchType.Transpiler,Id);
		// If SetEnabled was never called, the method stays unpatched after the capture ends.
		if(patchApplied) harmony.Patch(target,transpiler:new HarmonyMethod(typeof(BuoyancyPoseFeature),"Rewrite"));
	}

	static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> input, ILGenerator il) {
		var body=new List<CodeInstruction>(input);
		var centerType=typeof(PartBuoyancy); var storeA=body.FindIndex(x=>IsStore(x,centerType,"centerOfBuoyancy"));
		var storeB=body.FindIndex(x=>IsStore(x,centerType,"centerOfDisplacement"));
		// The fixed gap of 23 instructions pins the exact stock layout; any other shape aborts the
		// patch.
		if(storeA<0 || storeB<=storeA || storeB-storeA!=23) throw new InvalidOperationException("Unexpected buoyancy center layout");
		var pos=AccessTools.PropertyGetter(typeof(Transform),nameof(Transform.position));
		var rot=AccessTools.PropertyGetter(typeof(Transform),nameof(Transform.rotation));
		var readA=FindRead(body,0,storeA,pos); var orientA=FindRead(body,readA+1,storeA,rot);
		var readB=FindRead(body,storeA+1,storeB,pos); var orientB=FindRead(body,readB+1,storeB,rot);
		// One instruction before the ldarg.0 that begins the first position read.
		int start=readA-4;
		for(int i=start;i<=storeB;i++) {
			var instruction=body[i]; MethodInfo call=instruction.operand as MethodInfo;
			bool transformOp=call!=null && ((call.DeclaringType==typeof(Quaternion) && call.Name=="op_Multiply") || (call.DeclaringType==typeof(Vector3) && call.Name=="op_Addition"));
			bool poseRead=i==readA || i==orientA || i==readB || i==orientB;
			// The span must be straight-line code: no exception blocks, no jump targets past its
			// first instruction, no branches, no calls but the pose getters and the Quaternion
			// multiply and Vector3 add, and no field stores but the two centers. This ensures that
			// removing instructions inside it cannot change control flow.
			if(instruction.blocks.Count!=0 || (i!=start && instruction.labels.Count!=0) ||
				instruction.opcode.FlowControl==FlowControl.Branch || instruction.opcode.FlowControl==FlowControl.Cond_Branch ||
				(instruction.opcode.FlowControl==FlowControl.Call && !(transformOp || poseRead)) || (instruction.opcode==OpCodes.Stfld && i!=storeA && i!=storeB))
				throw new InvalidOperationException("Unexpected branch inside the buoyancy center block");
		}
		var stamp=il.DeclareLocal(typeof(long)); var capturing=capture!=null;
		LocalBuilder aPos=null,aRot=null,bPos=null,bRot=null;
		if(capturing||enabled){aPos=il.DeclareLocal(typeof(Vector3));aRot=il.DeclareLocal(typeof(Quaternion));}
		if(capturing){bPos=il.DeclareLocal(typeof(Vector3));bRot=il.DeclareLocal(typeof(Quaternion));}
		var output=new List<CodeInstruction>(body.Count+16);
		for(int i=0;i<body.Count;i++) {
			if(i==start) {
				var entry=new CodeInstruction(OpCodes.Call,AccessTools.DeclaredMethod(typeof(BuoyancyPoseFeature),enabled && !capturing ? nameof(StartCandidateSample) : nameof(StartSample)));
				// Moving the labels means any jump to the span's start also runs the timing call.
				entry.labels.AddRange(body[i].labels); body[i].labels.Clear();
				output.Add(entry); output.Add(new CodeInstruction(OpCodes.Stloc,stamp));
			}
			// Replaces ldarg.0, ldfld part, ldfld partTransform and the getter call with one load
			// of the saved first value. After i+=3, the loop increment lands on readB+1.
			if(enabled && !capturing && (i==readB-3 || i==orientB-3)) {
				output.Add(new CodeInstruction(OpCodes.Ldloc,i==readB-3?aPos:aRot));
				i+=3; continue;
			}
			output.Add(body[i]);
			var aliased=i==readA?aPos:i==orientA?aRot:i==readB?bPos:i==orientB?bRot:null;
			// Dup leaves the getter result on the stack for the stock code while a copy is saved.
			if(aliased!=null) {output.Add(new CodeInstruction(OpCodes.Dup));output.Add(new CodeInstruction(OpCodes.Stloc,aliased));}
			if(i==storeB) {
				output.Add(new CodeInstruction(OpCodes.Ldloc,stamp));
				output.Add(new CodeInstruction(OpCodes.Call,AccessTools.DeclaredMethod(typeof(BuoyancyPoseFeature),nameof(FinishSample))));
				if(capturing){
					output.Add(new CodeInstruction(OpCodes.Ldarg_0));
					foreach(var v in new LocalBuilder[]{aPos,aRot,bPos,bRot})output.Add(new CodeInstruction(OpCodes.Ldloc,v));
					output.Add(new CodeInstruction(OpCodes.Call,AccessTools.DeclaredMethod(typeof(BuoyancyPoseFeature),nameof(Record))));
				}
			}
		}
		return output;
	}
	static bool IsStore(CodeInstruction instruction,Type owner,string fieldName){ return instruction.opcode==OpCodes.Stfld && Equals(instruction.operand,AccessTools.DeclaredField(owner,fieldName)); }
	static int FindRead(List<CodeInstruction> body,int minimum,int maximum,MethodInfo getter){
		int index=body.FindIndex(minimum,maximum-minimum,i=>i.Calls(getter));
		// index<3 also catches a missing call, where FindIndex returns -1.
		if(index<3 || body[index-3].opcode!=OpCodes.Ldarg_0 || !body[index-2].LoadsField(AccessTools.DeclaredField(typeof(PartBuoyancy),"part")) || !body[index-1].LoadsField(AccessTools.DeclaredField(typeof(Part),"partTransform")))
			throw new InvalidOperationException("Unexpected Transform read in stock buoyancy");
		return index;
	}
	/// <summary>
	/// Only every 64th call is timed. Calls 1 to 63 return 0 and call 64 returns a timestamp;
	/// FinishSample skips a 0 stamp.
	/// </summary>
	static long StartSample(){ if((++calls & 63)!=0) return 0; return Stopwatch.GetTimestamp(); }
	static long StartCandidateSample(){ applications++; return StartSample(); }
	static void FinishSample(long stamp){ if(stamp==0) return; elapsed+=Stopwatch.GetTimestamp()-stamp; samples++; }
	static void Record(PartBuoyancy component,Vector3 posA,Quaternion rotA,Vector3 posB,Quaternion rotB){
		// Each record holds 26 floats, or 104 bytes: four pose values of 3+4+3+4 floats, then four
		// centers of 3 floats each.
		if(records++>=CaptureLimit) return;
		var part=component.GetComponent<Part>();
		Write(posA);Write(rotA);Write(posB);Write(rotB);
		Write(part.CenterOfBuoyancy);Write(part.CenterOfDisplacement);
		Write(component.centerOfBuoyancy);Write(component.centerOfDisplacement);
	}
	static void Write(Vector3 value){capture.Write(value.x);capture.Write(value.y);capture.Write(value.z);}
	static void Write(Quaternion value){capture.Write(value.x);capture.Write(value.y);capture.Write(value.z);capture.Write(value.w);}
}
