/*
 * Speeds up EVE's per-column cloud curve bake by computing two loop-invariant interpolations once
 * per column, before the loop, using a Harmony transpiler, and it also times or verifies the
 * result. Apply checks that the compiler-generated column method and the helpers it calls still
 * have the expected shape. It then installs a reverse-patched copy of the untouched method, a
 * prefix/postfix pair around each column and, optionally, a timer around the whole bake. Mode 1
 * only times the original. Mode 2 also runs the original on a shallow clone and compares each
 * column bit for bit. Mode 3 runs the transpiled code unchecked.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;
namespace EveCurveBakeFix {
  public static class EveCurveKernel {
    const string Id="local.kerbaloverengineering.eve-curve-bake";
    static MethodInfo target;
    public static MethodInfo Target{get{return target;}}
    static MethodInfo clone;
    static FieldInfo resolution,input,output;
    /// <summary>
    /// mode is 1–3 once Apply succeeds. rejected and compatible are read and written with
    /// Interlocked so concurrent column calls agree. compatible starts at 1, so columns are
    /// accepted when bake timing never refreshes it. active blocks a second Apply.
    /// </summary>
    static int mode,rejected,compatible=1,active;
    /// <summary>
    /// Pool of 128×128 scratch arrays that receive the oracle's output in mode 2; End returns each
    /// array after the comparison.
    /// </summary>
    static readonly ConcurrentBag<Color[]> buffers=new ConcurrentBag<Color[]>();
    static MethodInfo[] critical; static Action<string,string> emit;
    /// <summary>
    /// Running totals shared by all columns, updated with Interlocked and printed by Report; tick
    /// values are Stopwatch ticks.
    /// </summary>
    public static long Columns,Checks,Mismatches,Fallback,RemovedLerps,OriginalTicks,FastTicks;
    /// <summary>
    /// Harmony's reverse patcher replaces this body with a copy of the unpatched column method, so
    /// calling it runs EVE's code without Begin, End or the transpiler. It throws until Apply has
    /// installed it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static void OriginalColumn(object instance,int x){
      throw new NotImplementedException("Reverse patch not installed");
    }
    /// <summary>
    /// Every shape check runs before any patch is installed, so an unsupported build throws with
    /// EVE left unpatched.
    /// </summary>
    public static void Apply(Assembly assembly,int selectedMode,Action<string,string> report,bool profileBake=true){
      if(active!=0) throw new InvalidOperationException("Curve experiment already initialized");
      if(selectedMode<1||selectedMode>3) throw new ArgumentOutOfRangeException("selectedMode");
      var owner=assembly.GetType("Atmosphere.CloudsRaymarchedVolume",true);
      var bake=owner.GetNestedTypes(BindingFlags.Public|BindingFlags.NonPublic).Single(t=>AccessTools.DeclaredMethod(t,"<BakeCurvesTexture>b__0")!=null);
      target=AccessTools.DeclaredMethod(bake,"<BakeCurvesTexture>b__0");
      var body=target.GetMethodBody();
      // Requires an instance void(int) method with no try blocks, which matches Begin's int x
      // argument and the straight-line checks in Transpile.
      if(target.IsStatic||target.ReturnType!=typeof(void)||target.GetParameters().Length!=1||target.GetParameters()[0].ParameterType!=typeof(int)||body.ExceptionHandlingClauses.Count!=0)
        throw new NotSupportedException("Cannot find the interpolation calls expected in EVE's curve-column baker.");
      var checkedGetters=new List<MethodInfo>() {
        assembly.GetType("Atmosphere.CloudType",true).GetProperty("NoiseEdgeHardness").GetGetMethod(),
        assembly.GetType("Atmosphere.CloudType",true).GetProperty("Density").GetGetMethod()};
      foreach(var getter in checkedGetters){
        // A plain field getter compiles to seven bytes: ldarg.0, ldfld with a four-byte token, and
        // ret. Any other body, or an existing patch, could make one hoisted read differ from a
        // read on every row.
        var bytes=getter.GetMethodBody().GetILAsByteArray();
        if(bytes.Length!=7||bytes[0]!=2||bytes[1]!=123||bytes[6]!=42||Harmony.GetPatchInfo(getter)!=null) throw new NotSupportedException("Curve getter is not unmodified field access");
      }
      var found=checkedGetters.ToList();
      foreach(var name in new[]{"Lerp","Clamp01","Max"}){
        var types=name=="Lerp"?new[]{typeof(float),typeof(float),typeof(float)}:name=="Max"?new[]{typeof(float),typeof(float)}:new[]{typeof(float)};
        var method=typeof(Mathf).GetMethod(name,types);
        if(Harmony.GetPatchInfo(method)!=null) throw new NotSupportedException("Mathf is already patched");
        found.Add(method);
      }
      // The order fixes the critical indices: 0 NoiseEdgeHardness getter, 1 Density getter, 2
      // Lerp, 3 Clamp01, 4 Max.
      critical=found.ToArray();
      if(Harmony.GetPatchInfo(target)!=null) throw new NotSupportedException("Curve column is already patched");
      resolution=AccessTools.Field(bake,"resolution"); input=AccessTools.Field(bake,"curvesColors"); output=AccessTools.Field(bake,"accumulatedVerticalCoverageColors");
      if(resolution==null||resolution.FieldType!=typeof(int)||input==null||input.FieldType!=typeof(Color[])||output==null||output.FieldType!=typeof(Color[]))
        throw new NotSupportedException("EVE's curve baker must expose a resolution and two Color[] fields.");
      // MemberwiseClone makes a shallow copy, so the oracle shares the closure's input array but
      // can point its output field elsewhere.
      clone=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
      // Runs the transpiler once against a throwaway DynamicMethod. ToList forces the lazy
      // iterator, so shape errors throw here before Harmony patches anything.
      if(selectedMode!=1){
        var generator=new DynamicMethod("RALNOTRA_ValidateCurveHoist",typeof(void),Type.EmptyTypes).GetILGenerator();
        Transpile(PatchProcessor.GetOriginalInstructions(target,generator),generator).ToList();
      }
      // Set before patching because Begin and End read these as soon as the patch is live.
      mode=selectedMode; emit=report;
      var harmony=new Harmony(Id);
      try{
        harmony.CreateReversePatcher(target,new HarmonyMethod(typeof(EveCurveKernel),"OriginalColumn")).Patch();
        // The transpiler is omitted in mode 1, so the timed body is EVE's own code.
        harmony.Patch(target,new HarmonyMethod(typeof(EveCurveKernel),"Begin"),new HarmonyMethod(typeof(EveCurveKernel),"End"),selectedMode==1?null:new HarmonyMethod(typeof(EveCurveKernel),"Transpile"));
        // Uses a finalizer so the bake time is reported even when the bake throws.
        if(profileBake) harmony.Patch(AccessTools.DeclaredMethod(owner,"BakeCurvesTexture"),prefix:new HarmonyMethod(typeof(EveCurveKernel),"BakeBegin"),finalizer:new HarmonyMethod(typeof(EveCurveKernel),"BakeEnd"));
        // Set only after every patch succeeds. On failure, the catch removes whatever this Id
        // installed and rethrows.
        active=1;
      }catch{ harmony.UnpatchAll(Id); throw; }
    }
    /// <summary>
    /// Start stays 0 when Begin took the fallback path.
    /// </summary>
    public struct ColumnState { public long Start; public Color[] Oracle,Output; }
    /// <summary>
    /// Returning false makes Harmony skip the patched body, so the fallback calls OriginalColumn
    /// itself to still bake the column.
    /// </summary>
    public static bool Begin(object __instance,int x,out ColumnState __state){
      __state=new ColumnState();
      var curves=(Color[])input.GetValue(__instance); var coverage=(Color[])output.GetValue(__instance);
      // Falls back after any mismatch, while a checked helper is patched, when resolution is not
      // 128, when x is outside 0..127, or when either array is shorter than 128×128, because End
      // indexes column x across 128 rows.
      if(Interlocked.CompareExchange(ref rejected,0,0)!=0||Interlocked.CompareExchange(ref compatible,0,0)==0||(int)resolution.GetValue(__instance)!=128||x<0||x>=128||curves==null||curves.Length<128*128||coverage==null||coverage.Length<128*128){ Interlocked.Increment(ref Fallback); OriginalColumn(__instance,x); return false; }
      Interlocked.Increment(ref Columns);
      if(mode==2){
        Color[] scratch;
        if(!buffers.TryTake(out scratch)) scratch=new Color[128*128];
        // The clone's output field points at scratch, so the original writes there and the real
        // coverage array is left untouched until End.
        var oracle=clone.Invoke(__instance,null);
        output.SetValue(oracle,scratch);
        long oracleStart=Stopwatch.GetTimestamp(); OriginalColumn(oracle,x); Interlocked.Add(ref OriginalTicks,Stopwatch.GetTimestamp()-oracleStart);
        __state.Oracle=scratch; __state.Output=coverage;
      }
      // The fast timer starts after the oracle run, so FastTicks excludes the oracle's time.
      __state.Start=Stopwatch.GetTimestamp(); return true;
    }
    public static unsafe void End(int x,ColumnState __state){
      // Harmony still runs the postfix when the prefix skipped the body; a zero Start marks that
      // case.
      if(__state.Start==0) return;
      var elapsed=Stopwatch.GetTimestamp()-__state.Start;
      if(mode==1){ Interlocked.Add(ref OriginalTicks,elapsed); return; }
      Interlocked.Add(ref FastTicks,elapsed); Interlocked.Add(ref RemovedLerps,32766);
      if(__state.Oracle==null) return;
      bool differs=false;
      fixed(Color* p=__state.Output,q=__state.Oracle){
        uint* left=(uint*)p; uint* right=(uint*)q; // Color is exactly four floats; bit equality, not arithmetic equality.
        // Colors are row-major with 128 per row, so component j of cell (x, z) is float
        // 4*(x+z*128)+j. For example, x=5, z=2, j=1 gives 4*261+1=1045.
        for(int z=0;z<128;z++) for(int j=0;j<4;j++){ int index=4*(x+z*128)+j; if(left[index]!=right[index]) differs=true; }
        // On any difference, the oracle's column overwrites the fast result, so the bake keeps the
        // original values.
        if(differs) for(int z=0;z<128;z++) for(int j=0;j<4;j++){ int index=4*(x+z*128)+j; left[index]=right[index]; }
      }
      Interlocked.Increment(ref Checks);
      // One mismatch sets rejected, which sends every later column through Begin's fallback.
      if(differs){ Interlocked.Increment(ref Mismatches); Interlocked.Exchange(ref rejected,1); }
      buffers.Add(__state.Oracle);
    }
    /// <summary>
    /// When bake timing is installed, this recomputes compatible at the start of each bake: a patch
    /// on any checked getter or Mathf method makes the bake's columns fall back.
    /// </summary>
    public static void BakeBegin(out long __state){ Interlocked.Exchange(ref compatible,critical.All(m=>Harmony.GetPatchInfo(m)==null)?1:0);__state=Stopwatch.GetTimestamp(); }
    public static Exception BakeEnd(long __state,Exception __exception){
      if(emit!=null) emit("EVE_CURVE_BAKE","seconds="+((Stopwatch.GetTimestamp()-__state)/(double)Stopwatch.Frequency).ToString("F6",System.Globalization.CultureInfo.InvariantCulture)+"; exception="+(__exception==null?"none":__exception.GetType().Name));
      // Returning the exception makes Harmony rethrow it, so failures are observed but not
      // swallowed.
      return __exception;
    }
    public static void Report(){ if(emit!=null) emit("EVE_CURVE_COUNTERS","mode="+mode+"; columns="+Columns+"; checks="+Checks+"; mismatches="+Mismatches+"; fallback="+Fallback+"; removedLerps="+RemovedLerps+"; originalSeconds="+(OriginalTicks/(double)Stopwatch.Frequency).ToString("F6",System.Globalization.CultureInfo.InvariantCulture)+"; fastSeconds="+(FastTicks/(double)Stopwatch.Frequency).ToString("F6",System.Globalization.CultureInfo.InvariantCulture)+"; rejected="+rejected); }
    /// <summary>
    /// An ldloca counts as a write because the loaded address can be stored through.
    /// </summary>
    static bool WritesLocal(CodeInstruction instruction,params int[] inputs){
      int i=instruction.opcode==OpCodes.Ldloca||instruction.opcode==OpCodes.Ldloca_S?OperandLocal(instruction):StoreLocal(instruction); return inputs.Contains(i);
    }
    static int LoadLocal(CodeInstruction c){ return c.opcode==OpCodes.Ldloc?OperandLocal(c):c.opcode==OpCodes.Ldloc_S?OperandLocal(c):c.opcode==OpCodes.Ldloc_0?0:c.opcode==OpCodes.Ldloc_1?1:c.opcode==OpCodes.Ldloc_2?2:c.opcode==OpCodes.Ldloc_3?3:-1; }
    static int StoreLocal(CodeInstruction c){ if(!c.IsStloc())return -1; return c.opcode==OpCodes.Stloc?OperandLocal(c):c.opcode==OpCodes.Stloc_S?OperandLocal(c):c.opcode==OpCodes.Stloc_0?0:c.opcode==OpCodes.Stloc_1?1:c.opcode==OpCodes.Stloc_2?2:3; }
    static int OperandLocal(CodeInstruction c){ var v=c.operand as LocalVariableInfo; return v!=null?v.LocalIndex:Convert.ToInt32(c.operand); }
    /// <summary>
    /// Matches ldarg.0, ldfld (a closure field whose type declares cloudTypes), ldfld cloudTypes,
    /// ldloc index, the list's get_Item, then the given getter. Returns the index local, or -1 if
    /// the pattern does not match.
    /// </summary>
    static int CloudValue(List<CodeInstruction> code,int start,MethodInfo getter){
      var cloud=code[start+1].operand as FieldInfo; var types=code[start+2].operand as FieldInfo; var element=code[start+4].operand as MethodInfo;
      if(code[start].opcode!=OpCodes.Ldarg_0||code[start+1].opcode!=OpCodes.Ldfld||code[start+2].opcode!=OpCodes.Ldfld||cloud==null||types==null||cloud.DeclaringType!=target.DeclaringType||cloud.FieldType!=types.DeclaringType||types.Name!="cloudTypes"||element==null||element.DeclaringType!=types.FieldType||element.Name!="get_Item"||!code[start+4].Calls(element)||!code[start+5].Calls(getter)) return -1;
      return LoadLocal(code[start+3]);
    }
    /// <summary>
    /// Matches 1.0, a six-instruction CloudValue, sub, 1e-10, Max, Clamp01, which computes
    /// Clamp01(Max(1 - value, 1e-10)).
    /// </summary>
    static bool HardnessClamp(List<CodeInstruction> code,int start){
      return code[start].LoadsConstant(1.0)&&code[start+7].opcode==OpCodes.Sub&&code[start+8].LoadsConstant(1.000000013351432E-10)&&code[start+9].Calls(critical[4])&&code[start+10].Calls(critical[3]);
    }
    /// <summary>
    /// Both Lerp results depend only on the lower, upper and blend locals. These are stored before
    /// the column loop and never written inside it, and the loop calls only listed methods, so both
    /// results can be computed once before the loop.
    /// </summary>
    public static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> source,ILGenerator generator){
      var code=source.Select(c=>new CodeInstruction(c)).ToList();
      var lerps=code.Select((c,i)=>new{c,i}).Where(site=>site.c.Calls(critical[2])).Select(site=>site.i).ToArray();
      if(lerps.Length!=2||lerps[0]<23||lerps[1]<13||lerps[0]+1>=code.Count||lerps[1]+1>=code.Count) throw new NotSupportedException("Expected two cloud column interpolations.");
      // First sequence: hardness terms at firstStart+0..10 and +11..21, blend load at +22, Lerp at
      // +23, store at +24. Second sequence: Density for lower at secondStart+0..5, for upper at
      // +6..11, blend at +12, Lerp at +13, and mul at final.
      int firstStart=lerps[0]-23,end=lerps[0]+2,secondStart=lerps[1]-13,final=lerps[1]+1; int lower=CloudValue(code,firstStart+1,critical[0]),upper=CloudValue(code,firstStart+12,critical[0]),blend=LoadLocal(code[lerps[0]-1]);
      if(end>=secondStart||lower<0||upper<0||blend<0||!HardnessClamp(code,firstStart)||!HardnessClamp(code,firstStart+11)||CloudValue(code,secondStart,critical[1])!=lower||CloudValue(code,secondStart+6,critical[1])!=upper||LoadLocal(code[lerps[1]-1])!=blend||StoreLocal(code[end-1])<0||code[final].opcode!=OpCodes.Mul) throw new NotSupportedException("Cloud column interpolation operands changed.");
      int insert=code.FindIndex(c=>StoreLocal(c)==blend)+1;
      // insert follows blend's first store and must start a zero, store, branch triple, which is
      // the loop counter setup. lower and upper must be stored before it, and none of the three
      // locals may be stored or have its address taken after it.
      if(insert<1||insert+2>=firstStart||!code[insert].LoadsConstant(0L)||StoreLocal(code[insert+1])<0||code[insert+2].opcode.FlowControl!=FlowControl.Branch||new[]{lower,upper}.Any(index=>code.FindIndex(c=>StoreLocal(c)==index)<0||code.FindIndex(c=>StoreLocal(c)==index)>=insert)||code.Skip(insert).Any(c=>WritesLocal(c,lower,upper,blend))) throw new NotSupportedException("Cloud interpolation inputs are no longer invariant.");
      var noise=(FieldInfo)code[firstStart+3].operand;
      // noise is the list field read at firstStart+3. Its indexer, the Color constructor, the
      // checked getters, the Mathf helpers and ErosionDepth are the only calls permitted after
      // insert.
      var allowed=new HashSet<MethodBase>(critical){noise.FieldType.GetMethod("get_Item"),typeof(Color).GetConstructor(new[]{typeof(float),typeof(float),typeof(float),typeof(float)})};
      var erosionProperty=noise.DeclaringType.Assembly.GetType("Atmosphere.NoiseWrapper",true).GetProperty("ErosionDepth").GetGetMethod();
      if(Harmony.GetPatchInfo(erosionProperty)!=null) throw new NotSupportedException("Cloud erosion is already patched.");
      allowed.Add(erosionProperty);
      foreach(var c in code.Skip(insert)){ var op=c.opcode; var operand=c.operand as MethodBase;
        if(op==OpCodes.Stfld||op==OpCodes.Stsfld||op==OpCodes.Ldflda||op==OpCodes.Starg||op==OpCodes.Starg_S||op==OpCodes.Calli||(operand!=null&&!allowed.Contains(operand))) throw new NotSupportedException("Cloud column contains an unrecognized operation."); }
      var moved=code.GetRange(firstStart,end-firstStart).Concat(code.GetRange(secondStart,final-secondStart)).ToList();
      // The moved code must not be a jump target or inside an exception block, and nothing up to
      // the counter store may branch or be targeted, so the hoisted code runs once, straight
      // through.
      if(moved.Any(c=>c.labels.Count!=0||c.blocks.Count!=0)||code.Take(insert+2).Any(c=>c.labels.Count!=0||c.blocks.Count!=0||c.opcode.FlowControl==FlowControl.Branch||c.opcode.FlowControl==FlowControl.Cond_Branch)) throw new NotSupportedException("Curve hoist crosses a branch");
      var local=generator.DeclareLocal(typeof(float));
      var replacement=new List<CodeInstruction>(); replacement.AddRange(code.GetRange(firstStart,end-firstStart).Select(c=>new CodeInstruction(c))); replacement.AddRange(code.GetRange(secondStart,final-secondStart).Select(c=>new CodeInstruction(c))); replacement.Add(new CodeInstruction(OpCodes.Stloc,local));
      // Emits the hoisted code before the counter init and drops the first sequence. The second
      // sequence becomes a load of the new local, and i=final-1 lets i++ resume at the mul; for
      // example, secondStart 100 and final 114 emit ldloc and then instruction 114.
      for(int i=0;i<code.Count;i++){ if(i==insert) foreach(var c in replacement) yield return c; if(i==secondStart){ yield return new CodeInstruction(OpCodes.Ldloc,local); i=final-1; continue; } if(i==firstStart){i=end-1;continue;} yield return code[i]; }
    }
  }
}
