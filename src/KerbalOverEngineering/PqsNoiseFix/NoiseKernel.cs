/*
 * Caches simplex noise values for one PQS sphere's quad-build pass, so that vertex height
 * callbacks can read precomputed results instead of recomputing noise. Apply checks the target
 * method bodies by the SHA-256 of their IL. It then rewrites the noise call sites in the callbacks
 * to go through Triple, Vector and Normalized, and wraps UpdateQuadsInit with Begin, End and an
 * injected Prepare call. Prepare collects each distinct unit vertex direction of the unbuilt leaf
 * quads, merges generators that have equal kernel parameters, and fills a value table in parallel
 * on cloned generators. Lookups go through the thread-static current Batch: mode 1 only counts
 * calls, mode 2 compares each cached value bit for bit with a live call, and mode 3 returns the
 * cached value. A failure or a late foreign patch clears Ready or sets the shared invalid flag,
 * and from then on calls fall back to the live noise methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Threading.Tasks;
using HarmonyLib;
using KerbalOverEngineering.Options;
using UnityEngine;

namespace PqsNoiseFix
{
    public static class NoiseKernel
    {
        /// <summary>
        /// Harmony owner id for every patch made here; compatibility checks ignore patches under
        /// it, and UnpatchAll(Id) removes them when Apply fails.
        /// </summary>
        private const string Id = "local.ralnotra.pqs-noise-preparation";
        /// <summary>
        /// Upper bound on distinct vertex directions per batch; Collect throws once a new point
        /// would go past it.
        /// </summary>
        private static int MaxPoints { get { return LoadingResources.Current.NoiseCoordinateLimit; } }
        /// <summary>
        /// Byte limit for the value table, at 8 bytes per double; for example a noise budget of
        /// 16,000,000 gives 8,000,000 bytes, which is room for 1,000,000 cached values.
        /// </summary>
        private static long MaxValuesBytes { get { return LoadingResources.Current.NoiseBudget / 2L; } }
        /// <summary>
        /// Each thread has its own batch, so noise calls on other threads see null and stay
        /// uncached; Begin and End save and restore it, so nested UpdateQuadsInit runs on one
        /// thread each keep their own batch.
        /// </summary>
        [ThreadStatic] private static Batch current;
        /// <summary>
        /// 0 until Apply succeeds, then 1, 2 or 3 as logged in Apply.
        /// </summary>
        private static int mode;
        /// <summary>
        /// Set on a bit mismatch or an incompatible patch; nothing here clears it, so every later
        /// Prepare returns at once and all later batches use live noise.
        /// </summary>
        private static bool invalid;
        /// <summary>
        /// Compiled reader for Simplex's perm field, built in Apply; Generator.Matches compares the
        /// array it returns by reference.
        /// </summary>
        private static Func<Simplex, int[]> readPerm;
        /// <summary>
        /// Reflective MemberwiseClone, used to give each worker shallow copies of the generators.
        /// </summary>
        private static readonly MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static MethodInfo triple, vector, normalized;
        private static MethodInfo[] guarded;
        private static HarmonyPatchState patchState;
        /// <summary>
        /// Cached verdict of the assembly file hash check per accepted transpiler method, so each
        /// file is read and hashed once.
        /// </summary>
        private static readonly Dictionary<MethodInfo,bool> knownKopernicus = new Dictionary<MethodInfo,bool>();
        /// <summary>
        /// Mod types that carry a single field named simplex; Generators reads that field and Bind
        /// patches their OnVertexBuildHeight.
        /// </summary>
        private static readonly HashSet<Type> heightTypes = new HashSet<Type>
        {
            typeof(PQSMod_VertexRidgedAltitudeCurve),
            typeof(PQSMod_VertexSimplexHeightAbsolute),
            typeof(PQSMod_VertexHeightNoiseVertHeightCurve2)
        };

        /// <summary>
        /// Stores the raw bit patterns of a coordinate, so keys match only on exact bits: 0.0 and
        /// -0.0 are different keys.
        /// </summary>
        internal struct Point : IEquatable<Point>
        {
            public long X, Y, Z;
            public Point(double x, double y, double z)
            {
                X = BitConverter.DoubleToInt64Bits(x);
                Y = BitConverter.DoubleToInt64Bits(y);
                Z = BitConverter.DoubleToInt64Bits(z);
            }
            public bool Equals(Point p) { return X == p.X && Y == p.Y && Z == p.Z; }
            public override bool Equals(object p) { return p is Point && Equals((Point)p); }
            public override int GetHashCode() { return (X.GetHashCode() * 31 + Y.GetHashCode()) * 31 + Z.GetHashCode(); }
        }

        /// <summary>
        /// Snapshot of one Simplex's parameters taken in Prepare, plus the column of Values it
        /// reads from.
        /// </summary>
        internal sealed class Generator
        {
            public Simplex Original;
            public int[] Perm;
            public long Octaves;
            public long Persistence;
            public long Frequency;
            public int ResultIndex;
            /// <summary>
            /// Confirms the live generator still has the same perm array object and bit-identical
            /// octaves, persistence and frequency; if any of these changed after Prepare, Find
            /// counts a miss and live noise is used.
            /// </summary>
            public bool Matches(Simplex s)
            {
                return object.ReferenceEquals(Perm, readPerm(s))
                    && Octaves == BitConverter.DoubleToInt64Bits(s.octaves)
                    && Persistence == BitConverter.DoubleToInt64Bits(s.persistence)
                    && Frequency == BitConverter.DoubleToInt64Bits(s.frequency);
            }
            /// <summary>
            /// Compares perm contents rather than references, so two Simplex objects with equal
            /// parameters share one value column.
            /// </summary>
            public bool SameKernel(Generator other)
            {
                return Octaves == other.Octaves && Persistence == other.Persistence
                    && Frequency == other.Frequency && Perm.SequenceEqual(other.Perm);
            }
        }

        /// <summary>
        /// Per-run state of UpdateQuadsInit. Enabled means at least one usable generator was found,
        /// so calls are counted. Ready means Values, Index and Owners may be used for lookups.
        /// </summary>
        public sealed class Batch
        {
            internal string Sphere;
            internal bool Enabled, Ready;
            internal long Started, Calls, Hits, Misses, Checks, Errors, Quads;
            internal int Kernels;
            internal Dictionary<Point,int> Index;
            internal List<Point> Points;
            internal Generator[] Generators;
            internal Dictionary<Simplex,int> Owners;
            internal double[][] Values;
            internal double SnapshotSeconds, WorkerSeconds;
        }

        /// <summary>
        /// Process-wide totals, added to in End from enabled batches and printed by Report.
        /// </summary>
        public static long Hits, Checks, Mismatches, Prepared;

        private static Action<string,string> emit;
        private static void Emit(string kind,string message) { if (emit != null) emit(kind,message); }
        /// <summary>
        /// Hashes the method's IL bytes with SHA-256 into lowercase hex; a missing body or any
        /// other hash throws, which makes Apply unpatch and rethrow.
        /// </summary>
        private static void Hash(MethodInfo method,string expected)
        {
            if (method == null || method.GetMethodBody() == null) throw new NotSupportedException("Cannot prepare PQS noise: a required method has no managed body.");
            string actual; using (SHA256 h=SHA256.Create()) actual = BitConverter.ToString(h.ComputeHash(method.GetMethodBody().GetILAsByteArray())).Replace("-","").ToLowerInvariant();
            if (actual != expected) throw new NotSupportedException("Cannot prepare PQS noise: " + method.DeclaringType.Name + "." + method.Name + " has IL hash " + actual + "; expected " + expected + ".");
        }
        /// <summary>
        /// Refuses any Assembly-CSharp module whose version id differs from the expected one, then
        /// resolves the noise overloads and checks the IL hashes of the triple noise, value and
        /// UpdateQuadsInit bodies.
        /// </summary>
        internal static void Bind(out MethodInfo init,out MethodInfo[] callbacks)
        {
            if (typeof(PQS).Assembly.ManifestModule.ModuleVersionId != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
                throw new NotSupportedException("Cannot prepare PQS noise: expected KSP 1.12.5 Assembly-CSharp, found module " + typeof(PQS).Module.ModuleVersionId + ".");
            triple = AccessTools.DeclaredMethod(typeof(Simplex),"noise",new[]{typeof(double),typeof(double),typeof(double)});
            vector = AccessTools.DeclaredMethod(typeof(Simplex),"noise",new[]{typeof(Vector3d)});
            normalized = AccessTools.DeclaredMethod(typeof(Simplex),"noiseNormalized",new[]{typeof(Vector3d)});
            MethodInfo value = AccessTools.DeclaredMethod(typeof(Simplex),"value");
            init = AccessTools.DeclaredMethod(typeof(PQS),"UpdateQuadsInit");
            Hash(triple,"a934c87cca747f522b1388098c141ee25e6d231e49572ce3122f6a8731f98a87");
            Hash(value,"333dcf28bc47e9c583c98e9dd222fd1610054cbcff7d2b9c8bd69c6f6d21bb63");
            Hash(init,"38ec3fc1fa555bf9cc9add452b4a2522b8794f6492d937100f80eac15b108c95");
            // Callbacks are the three height types' OnVertexBuildHeight followed by
            // PQSLandControl's OnVertexBuildHeight and OnVertexBuild.
            callbacks=heightTypes.Select(t=>AccessTools.DeclaredMethod(t,"OnVertexBuildHeight"))
                .Concat(new[]{AccessTools.DeclaredMethod(typeof(PQSLandControl),"OnVertexBuildHeight"),AccessTools.DeclaredMethod(typeof(PQSLandControl),"OnVertexBuild")})
                .ToArray();
            MethodInfo scalar = AccessTools.DeclaredMethod(typeof(Simplex),"noiseNormalized",new[]{typeof(double),typeof(double),typeof(double)});
            // The scalar noiseNormalized is only watched for foreign patches; its call sites are
            // not rewritten.
            guarded=new[]{triple,vector,normalized,value,scalar}.Concat(callbacks).ToArray();
        }

        /// <summary>
        /// The selected mode must be 1 to 3. When requirePatchState is true, a patch-state helper
        /// must bind. Any exception unpatches everything under Id, resets mode to 0 and rethrows.
        /// </summary>
        public static void Apply(int selected,Action<string,string> logger,bool requirePatchState=false)
        {
            emit=logger; Harmony harmony=new Harmony(Id);
            try
            {
                if (selected<1 || selected>3) throw new ArgumentOutOfRangeException("RALNOTRA_PQS_NOISE_MODE");
                MethodInfo initiator; MethodInfo[] callbacks;
                Bind(out initiator,out callbacks);
                patchState = requirePatchState ? HarmonyPatchState.Bind(null) : null;
                if (requirePatchState && patchState==null)
                    throw new NotSupportedException("Unsupported Harmony patch-state implementation");
                // Runs before any patch is installed, so any prefix, postfix, finalizer or unknown
                // transpiler already present on a guarded method aborts Apply.
                if (!Compatible()) throw new NotSupportedException("Other noise/callback patches present");
                // skipVisibility and the Simplex owner let this method load the non-public perm
                // field: ldarg.0, ldfld perm, ret.
                DynamicMethod permGetter=new DynamicMethod("RALNOTRA_SimplexPermutation",typeof(int[]),new[]{typeof(Simplex)},typeof(Simplex),true);
                ILGenerator il=permGetter.GetILGenerator(); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld,AccessTools.Field(typeof(Simplex),"perm")); il.Emit(OpCodes.Ret);
                readPerm=(Func<Simplex,int[]>)permGetter.CreateDelegate(typeof(Func<Simplex,int[]>));
                mode=selected;
                // Each callback gets the Callbacks transpiler, which throws on an unexpected
                // call-site count and so aborts Apply.
                foreach (MethodInfo method in callbacks) harmony.Patch(method,transpiler:new HarmonyMethod(typeof(NoiseKernel),"Callbacks"));
                // Begin is the prefix, Init the transpiler and End the finalizer; the finalizer
                // runs even when UpdateQuadsInit throws, so current is always restored.
                harmony.Patch(initiator,new HarmonyMethod(typeof(NoiseKernel),"Begin"),null,new HarmonyMethod(typeof(NoiseKernel),"Init"),new HarmonyMethod(typeof(NoiseKernel),"End"));
                // Prefix on BuildQuad that checks for late foreign patches before each quad build.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(PQS),"BuildQuad"),new HarmonyMethod(typeof(NoiseKernel),"CheckCompatibility"));
                Emit("PQS_NOISE_MODE","mode="+mode+"; 1=control; 2=bit oracle; 3=prepared; workerLimit="+LoadingResources.Current.Workers+"; pointLimit="+MaxPoints+"; valueBudgetBytes="+MaxValuesBytes);
            }
            catch { harmony.UnpatchAll(Id); mode=0; throw; }
        }

        /// <summary>
        /// Accepts a foreign transpiler only on PQSLandControl.OnVertexBuildHeight with the
        /// expected owner. The method must be named Transpiler, must not itself be patched, and
        /// must be declared in one of two type and module-id pairs. The file hash of its assembly
        /// must also match the pair; the outcome is cached per method.
        /// </summary>
        private static bool KnownKopernicus(MethodInfo original,Patch patch)
        {
            MethodInfo method=patch.PatchMethod;
            if (original.DeclaringType!=typeof(PQSLandControl) || original.Name!="OnVertexBuildHeight" || patch.owner!="Kopernicus" || method==null ||
                method.Name!="Transpiler" || Harmony.GetPatchInfo(method)!=null) return false;
            string hash;
            if (method.DeclaringType.FullName=="Kopernicus.PQSLandControl_OnVertexBuildHeight" && method.Module.ModuleVersionId==new Guid("7fd28341-4f5a-4edf-b5f4-35706c820e0e"))
                hash="968c7f371a376d5d22fd37f6e8891aeaf495cf9dd6f98bcc7b17c1935e42a9ff";
            else if (method.DeclaringType.FullName=="Kopernicus.Patches.PQSLandControl_OnVertexBuildHeight" && method.Module.ModuleVersionId==new Guid("6e34390c-d72e-4fc1-a3ad-5b4505f41122"))
                hash="92f59f6de98fa7e7b65f57f686552a8b2ce84d29e0beb24ca7cc4520d317ea58";
            else return false;
            bool result;
            if (knownKopernicus.TryGetValue(method,out result)) return result;
            using (SHA256 h=SHA256.Create()) using (System.IO.FileStream s=System.IO.File.OpenRead(method.Module.Assembly.Location))
                result=BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant()==hash;
            knownKopernicus[method]=result;
            return result;
        }
        /// <summary>
        /// Passes the full check and the tracked method list to the patch-state helper when one is
        /// bound; without one, every call runs the full check.
        /// </summary>
        private static bool Compatible()
        {
            if (patchState != null) return patchState.Validate(FullCompatibility,TrackedMethods);
            return FullCompatibility();
        }
        private static MethodBase[] TrackedMethods()
        {
            // Includes the accepted transpiler methods, so the helper tracks them as well.
            return guarded.Cast<MethodBase>().Concat(knownKopernicus.Keys.Cast<MethodBase>()).ToArray();
        }
        /// <summary>
        /// Fails when Bind has not run or a method did not resolve, on any foreign prefix, postfix
        /// or finalizer, and on any foreign transpiler that KnownKopernicus rejects.
        /// </summary>
        private static bool FullCompatibility()
        {
            if (guarded==null) return false;
            foreach (MethodInfo method in guarded)
            {
                if (method == null) return false;
                Patches info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                if ((info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)).Any(p=>p.owner!=Id)) return false;
                if (info.Transpilers.Any(p=>p.owner!=Id && !KnownKopernicus(method,p))) return false;
            }
            return true;
        }
        /// <summary>
        /// Diagnostic text for the fallback log: vertex cache size and the patch owners on each
        /// guarded method.
        /// </summary>
        private static string CompatibilityDetails()
        {
            return "cacheVertCount=" + PQS.cacheVertCount + "; cacheVerts=" + (PQS.cacheVerts == null ? -1 : PQS.cacheVerts.Length)
                + "; owners=" + string.Join(" | ", guarded.Where(m=>m!=null && Harmony.GetPatchInfo(m)!=null)
                    .Select(m=>m.DeclaringType.FullName+"."+m.Name+":"+string.Join(",",Harmony.GetPatchInfo(m).Owners.ToArray())).ToArray());
        }
        /// <summary>
        /// Acts only while a ready batch exists. A late incompatible patch clears Ready, so the
        /// rest of this batch reads live noise, and sets invalid, so later batches skip
        /// preparation.
        /// </summary>
        public static void CheckCompatibility() { if (current!=null && current.Ready && !Compatible()) { current.Ready=false; invalid=true; Emit("PQS_NOISE_FALLBACK","late callback/noise patch"); } }

        /// <summary>
        /// Copies each instruction and retargets call or callvirt sites of the three noise methods
        /// to static wrappers that take the generator first. The stack already holds the instance
        /// followed by its arguments, so the static call consumes the same values. The expected
        /// count is 4 for PQSLandControl.OnVertexBuildHeight and 1 for every other callback.
        /// </summary>
        public static IEnumerable<CodeInstruction> Callbacks(IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
        {
            int count = 0; var code=source.Select(c=>new CodeInstruction(c)).ToList();
            foreach (CodeInstruction c in code)
            {
                string name=null;
                if (c.Calls(triple)) name="Triple"; else if (c.Calls(vector)) name="Vector"; else if (c.Calls(normalized)) name="Normalized";
                if (name!=null) { c.opcode=OpCodes.Call; c.operand=AccessTools.Method(typeof(NoiseKernel),name); count++; }
            }
            int expected=(__originalMethod.DeclaringType==typeof(PQSLandControl)&&__originalMethod.Name=="OnVertexBuildHeight")?4:1;
            if (count!=expected) throw new NotSupportedException("Noise call sites changed: "+__originalMethod+" count="+count);
            return code;
        }
        /// <summary>
        /// Inserts "ldarg.0; call Prepare" right after the store of true into quadAllowBuild, so
        /// the cache is built once per run at that point; the pattern must occur exactly once or
        /// patching throws.
        /// </summary>
        public static IEnumerable<CodeInstruction> Init(IEnumerable<CodeInstruction> source)
        {
            var code=source.Select(c=>new CodeInstruction(c)).ToList(); var output=new List<CodeInstruction>();
            int found=0; FieldInfo allowed=AccessTools.Field(typeof(PQS),"quadAllowBuild");
            for(int i=0;i<code.Count;i++)
            {
                output.Add(code[i]);
                if(i>0 && code[i].opcode==OpCodes.Stfld && Equals(code[i].operand,allowed) && code[i-1].opcode==OpCodes.Ldc_I4_1)
                {
                    output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    output.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(NoiseKernel),"Prepare")));
                    found++;
                }
            }
            if (found!=1) throw new NotSupportedException("Cannot find the PQS quad-build boundary needed to scope the noise cache.");
            return output;
        }
        /// <summary>
        /// Saves the outer batch in __state and starts a fresh one for this sphere.
        /// </summary>
        public static void Begin(PQS __instance,out Batch __state)
        {
            __state=current;
            current=new Batch{Sphere=__instance.name,Started=Stopwatch.GetTimestamp()};
        }
        /// <summary>
        /// Restores the outer batch and adds totals only from enabled batches; returning
        /// __exception passes the original exception on unchanged.
        /// </summary>
        public static Exception End(Batch __state,Exception __exception)
        {
            Batch batch=current; current=__state;
            if (batch!=null && batch.Enabled)
            {
                Hits+=batch.Hits; Checks+=batch.Checks; Mismatches+=batch.Errors;
                Emit("PQS_NOISE_BATCH","sphere="+batch.Sphere+"; mode="+mode+"; generators="+(batch.Generators==null?0:batch.Generators.Length)+"; kernels="+batch.Kernels+"; points="+(batch.Points==null?0:batch.Points.Count)+"; quads="+batch.Quads+
                    "; calls="+batch.Calls+"; hits="+batch.Hits+"; misses="+batch.Misses+"; checks="+batch.Checks+"; mismatches="+batch.Errors+
                    "; snapshotSeconds="+Seconds(batch.SnapshotSeconds)+"; workerSeconds="+Seconds(batch.WorkerSeconds)+
                    "; totalQuadInitSeconds="+Seconds((Stopwatch.GetTimestamp()-batch.Started)/(double)Stopwatch.Frequency));
            }
            return __exception;
        }
        private static string Seconds(double value) { return value.ToString("F6",CultureInfo.InvariantCulture); }
        /// <summary>
        /// Skips nulls and instances already in the list, so each generator gets only one Generator
        /// entry.
        /// </summary>
        private static void AddGenerator(List<Simplex> list,Simplex instance)
        {
            if (instance!=null && !list.Contains(instance)) list.Add(instance);
        }
        /// <summary>
        /// Reads the sphere's mods. Height types give their simplex field; PQSLandControl gives
        /// every Simplex-typed field on itself and on each non-null land class object.
        /// </summary>
        private static Simplex[] Generators(PQS sphere)
        {
            List<Simplex> list=new List<Simplex>();
            PQSMod[] mods=(PQSMod[])AccessTools.Field(typeof(PQS),"mods").GetValue(sphere);
            if (mods==null) return list.ToArray();
            foreach(PQSMod mod in mods)
            {
                if (ReferenceEquals(mod,null)) continue;
                if (heightTypes.Contains(mod.GetType())) AddGenerator(list,(Simplex)AccessTools.Field(mod.GetType(),"simplex").GetValue(mod));
                if (mod.GetType()!=typeof(PQSLandControl)) continue;
                foreach(FieldInfo field in typeof(PQSLandControl).GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
                    if(field.FieldType==typeof(Simplex)) AddGenerator(list,(Simplex)field.GetValue(mod));
                Array classes=(Array)AccessTools.Field(typeof(PQSLandControl),"landClasses").GetValue(mod);
                if(classes!=null) foreach(object landClass in classes) if(landClass!=null)
                    foreach(FieldInfo field in landClass.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic))
                        if(field.FieldType==typeof(Simplex)) AddGenerator(list,(Simplex)field.GetValue(landClass));
            }
            return list.ToArray();
        }
        /// <summary>
        /// Recurses through subdivided nodes and counts only leaves that are not yet built. Each
        /// cached vertex is transformed by quadMatrix and normalized, and the resulting unit
        /// direction is the key. Directions shared by neighbouring quads are stored once, at the
        /// index of their first appearance.
        /// </summary>
        private static void Collect(PQ quad,Batch batch)
        {
            if (quad==null) return; if (quad.isSubdivided) { foreach(PQ child in quad.subNodes) Collect(child,batch); return; } if(quad.isBuilt) return;
            batch.Quads++;
            for(int i=0;i<PQS.cacheVertCount;i++)
            {
                Vector3d p=((Vector3d)quad.quadMatrix.MultiplyPoint3x4(PQS.cacheVerts[i])).normalized;
                if(double.IsNaN(p.x)||double.IsNaN(p.y)||double.IsNaN(p.z)) throw new NotSupportedException("Invalid vertex direction");
                Point key=new Point(p.x,p.y,p.z);
                if(!batch.Index.ContainsKey(key))
                {
                    if(batch.Points.Count>=MaxPoints)
                        throw new NotSupportedException("Coordinate budget exceeded");
                    batch.Index.Add(key,batch.Points.Count); batch.Points.Add(key);
                }
            }
        }
        public static void Prepare(PQS sphere)
        {
            Batch batch=current; if(batch==null || invalid) return;
            // A zero or negative budget turns preparation off, and the batch stays disabled.
            if(MaxValuesBytes<=0) return;
            try
            {
                long snapshot=Stopwatch.GetTimestamp();
                // Keeps generators with 1 to 16 octaves, finite frequency and persistence, and a
                // 512-entry perm array, capped at the first 64.
                Simplex[] instances=Generators(sphere).Where(s=>s.octaves>=1 && s.octaves<=16 && !double.IsNaN(s.frequency) && !double.IsInfinity(s.frequency) &&
                    !double.IsNaN(s.persistence) && !double.IsInfinity(s.persistence) && readPerm(s)!=null && readPerm(s).Length==512).Take(64).ToArray();
                // With no usable generator the batch stays disabled, so the wrappers do not even
                // count calls.
                if(instances.Length==0) return;
                batch.Enabled=true;
                // Mode 1 enables counting but never sets Ready, so Find increments Calls and then
                // returns false.
                if(mode==1) return;
                // The failure sets invalid for good and goes to the catch below, which logs the
                // fallback.
                if(!Compatible())
                {
                    invalid=true;
                    throw new NotSupportedException("Unsupported active pipeline; "+CompatibilityDetails());
                }
                if(PQS.cacheVerts==null || PQS.cacheVertCount<1 || PQS.cacheVertCount>PQS.cacheVerts.Length) throw new NotSupportedException("Invalid PQS vertex cache");
                batch.Generators=instances.Select(s=>new Generator{Original=s,Perm=readPerm(s),Octaves=BitConverter.DoubleToInt64Bits(s.octaves),Persistence=BitConverter.DoubleToInt64Bits(s.persistence),Frequency=BitConverter.DoubleToInt64Bits(s.frequency)}).ToArray();
                batch.Index=new Dictionary<Point,int>(); batch.Points=new List<Point>();
                foreach (PQ quad in sphere.quads) Collect(quad,batch);
                if(batch.Points.Count==0) throw new NotSupportedException("No unbuilt leaf coordinates");
                // Columns that fit the budget, capped by the generator count; for example
                // 8,000,000 bytes and 250,000 points give 8,000,000 / 2,000,000 = 4 columns.
                int limit=(int)Math.Min((long)instances.Length,MaxValuesBytes/((long)batch.Points.Count*8L));
                if(limit<1) throw new NotSupportedException("Value budget exceeded");
                var distinct=new List<Generator>();
                var retained=new List<Generator>();
                // A generator whose kernel is new once the limit is reached is dropped, so its
                // calls miss and use live noise. Generators that share a kept kernel stay and
                // point at its column.
                foreach(Generator generator in batch.Generators)
                {
                    int existing=distinct.FindIndex(g=>g.SameKernel(generator));
                    if(existing<0)
                    {
                        if(distinct.Count>=limit) continue;
                        existing=distinct.Count; distinct.Add(generator);
                    }
                    generator.ResultIndex=existing; retained.Add(generator);
                }
                batch.Generators=retained.ToArray();
                Generator[] kernels=distinct.ToArray(); batch.Kernels=kernels.Length;
                long preparedValues=(long)batch.Points.Count*(long)kernels.Length;
                batch.Values=kernels.Select(s=>new double[batch.Points.Count]).ToArray();
                batch.Owners=new Dictionary<Simplex,int>();
                // Maps each retained Simplex to its index in the retained Generators array; Find
                // relies on this index.
                for(int i=0;i<batch.Generators.Length;i++) batch.Owners.Add(batch.Generators[i].Original,i);
                batch.SnapshotSeconds=(Stopwatch.GetTimestamp()-snapshot)/(double)Stopwatch.Frequency;
                long start=Stopwatch.GetTimestamp();
                // Between 1 and the point count, so no worker gets an empty range because there
                // are too few points.
                int workers=Math.Max(1,Math.Min(batch.Points.Count,LoadingResources.Current.Workers));
                FieldInfo permField=AccessTools.Field(typeof(Simplex),"perm");
                Parallel.For(0,workers,new ParallelOptions{MaxDegreeOfParallelism=workers},worker=>
                {
                    // Each worker uses its own shallow clones with a copied perm array, so no
                    // Simplex instance or perm array is shared between threads while noise runs.
                    Simplex[] replicas=new Simplex[kernels.Length];
                    for(int i=0;i<replicas.Length;i++)
                    {
                        replicas[i]=(Simplex)clone.Invoke(kernels[i].Original,null);
                        permField.SetValue(replicas[i],(int[])kernels[i].Perm.Clone());
                    }
                    // Contiguous split by integer division; for example 10 points and 3 workers
                    // give [0,3), [3,6) and [6,10).
                    int begin=(int)((long)batch.Points.Count*worker/workers),end=(int)((long)batch.Points.Count*(worker+1)/workers);
                    for(int p=begin;p<end;p++)
                    {
                        Point point=batch.Points[p];
                        double x=BitConverter.Int64BitsToDouble(point.X),y=BitConverter.Int64BitsToDouble(point.Y),z=BitConverter.Int64BitsToDouble(point.Z);
                        for(int generator=0;generator<replicas.Length;generator++)
                            batch.Values[generator][p]=replicas[generator].noise(x,y,z);
                    }
                });
                batch.WorkerSeconds=(Stopwatch.GetTimestamp()-start)/(double)Stopwatch.Frequency;
                // Ready is set only after every column is filled.
                Prepared+=preparedValues; batch.Ready=true;
            }
            catch(Exception e) { batch.Ready=false; batch.Values=null; batch.Index=null; Emit("PQS_NOISE_FALLBACK",e.GetType().Name+": "+e.Message); }
        }
        /// <summary>
        /// Returns false, and the caller computes live noise, unless the batch is enabled and
        /// ready, the generator is a retained owner whose parameters still match, and the exact
        /// coordinate bits were collected.
        /// </summary>
        private static bool Find(Simplex generator,double x,double y,double z,out double value)
        {
            value=0; Batch batch=current; if(batch==null || !batch.Enabled) return false; batch.Calls++;
            if(!batch.Ready) return false;
            int owner;
            if(!batch.Owners.TryGetValue(generator,out owner) || !batch.Generators[owner].Matches(generator)) { batch.Misses++; return false; }
            int point;
            if(!batch.Index.TryGetValue(new Point(x,y,z),out point)) { batch.Misses++; return false; }
            batch.Hits++; value=batch.Values[batch.Generators[owner].ResultIndex][point]; return true;
        }
        /// <summary>
        /// Compares raw bits, so 0.0 against -0.0 counts as a mismatch; any mismatch sets invalid
        /// and disables this batch.
        /// </summary>
        private static void Check(double prepared,double original)
        {
            Batch batch=current; batch.Checks++; if(BitConverter.DoubleToInt64Bits(prepared)!=BitConverter.DoubleToInt64Bits(original)) { batch.Errors++; invalid=true; batch.Ready=false; }
        }
        /// <summary>
        /// Mode 3 returns the cached value. Mode 2 also computes live noise, checks it, and returns
        /// the live value, so output is unchanged.
        /// </summary>
        public static double Triple(Simplex generator,double x,double y,double z)
        {
            double prepared; if(!Find(generator,x,y,z,out prepared)) return generator.noise(x,y,z); if(mode==3) return prepared;
            double original=generator.noise(x,y,z); Check(prepared,original); return original;
        }
        public static double Vector(Simplex generator,Vector3d point)
        {
            double prepared; if(!Find(generator,point.x,point.y,point.z,out prepared)) return generator.noise(point); if(mode==3) return prepared;
            double original=generator.noise(point); Check(prepared,original); return original;
        }
        public static double Normalized(Simplex generator,Vector3d point)
        {
            // The table holds raw noise values, so they are mapped by (v + 1) / 2 before use or
            // comparison; for example -0.2 becomes 0.4.
            double prepared; if(!Find(generator,point.x,point.y,point.z,out prepared)) return generator.noiseNormalized(point); prepared=(prepared+1.0)*0.5; if(mode==3) return prepared;
            double original=generator.noiseNormalized(point); Check(prepared,original); return original;
        }
        /// <summary>
        /// Prints nothing unless Apply succeeded, since mode is 0 otherwise.
        /// </summary>
        public static void Report()
        {
            if(mode>0) Emit("PQS_NOISE_TOTAL","mode="+mode+"; prepared="+Prepared+"; hits="+Hits+"; checks="+Checks+"; mismatches="+Mismatches+
                "; compatibilityFastChecks="+(patchState==null?0L:patchState.FastChecks)+"; compatibilityFullChecks="+(patchState==null?0L:patchState.FullChecks)+"; invalid="+invalid);
        }
    }
}
