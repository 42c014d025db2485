/*
 * Patches the stock floating-origin shift, FloatingOrigin.setOffset, with Harmony. A prefix and
 * postfix time each pass, and a finalizer, attached only when native registered-particle tracing
 * is active, clears native state when a pass throws. An optional transpiler removes the eager
 * per-part velocity computation from the particle shift and calls Resolve lazily at the point
 * where a particle buffer is about to be read. OriginPhaseTrace reads its environment settings
 * during Install, and can splice timestamp markers into the same rewritten body. Install must run
 * first, because SetEnabled uses the Harmony instance and target it stores.
 */
using System.Diagnostics;
using HarmonyLib;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UnityEngine;
using Debug = UnityEngine.Debug;

// Optional floating-origin feature. Install times every FloatingOrigin.setOffset pass; SetEnabled adds
// or removes a transpiler that replaces the stock part-velocity read of the particle shift with
// Resolve, called only for emitters that have particles to move.
public static class OriginVelocityFeature {
    /// <summary>
    /// Owner id of every patch made here, so SetEnabled's Unpatch removes only this feature's
    /// transpiler.
    /// </summary>
    const string Id = "ralnotra.research.origin-lazy-velocity";
    static Harmony harmony;
    static MethodInfo target;
    /// <summary>
    /// enabled is the requested state; rewritten records whether the Rewrite transpiler is
    /// currently applied to target.
    /// </summary>
    static bool enabled, rewritten;
    /// <summary>
    /// passes and elapsed only grow when a pass returns normally, since a postfix does not run on
    /// an exception; elapsed is in Stopwatch ticks.
    /// </summary>
    static long passes, elapsed, moved, velocityRequests;

    public static string Install() {
        // Looked up by exact parameter types, so a changed stock signature yields null and Install
        // gives up.
        target = AccessTools.DeclaredMethod(typeof(FloatingOrigin), nameof(FloatingOrigin.setOffset),
                                            new[] { typeof(Vector3d), typeof(Vector3d) });
        // Any existing patch info means something already patched setOffset, and this feature
        // refuses to stack on top of it.
        if (target == null || Harmony.GetPatchInfo(target) != null)
            return "Stock floating-origin shift unavailable or already patched";
        harmony = new Harmony(Id);
        var type = typeof(OriginVelocityFeature);
        // Must run before patching, because RegisteredIoActive decides whether the finalizer is
        // attached.
        OriginPhaseTrace.Install();
        if (OriginPhaseTrace.RegisteredIoActive)
            harmony.Patch(target, new HarmonyMethod(type, nameof(Begin)), new HarmonyMethod(type, nameof(End)),
                          null, new HarmonyMethod(type, nameof(RestoreScope)));
        else
            harmony.Patch(target, new HarmonyMethod(type, nameof(Begin)), new HarmonyMethod(type, nameof(End)));
        // Registered batching is selected through the environment.
        if (Environment.GetEnvironmentVariable("QUAMEVIK_ORIGIN_REGISTERED_BATCH") == "1")
            RegisteredParticleShift.EnableVerification(Environment.GetEnvironmentVariable(
                "QUAMEVIK_ORIGIN_BATCH_RESULT"));
        return "Installed";
    }

    public static void SetEnabled(bool value) {
        if (enabled == value) return;
        enabled = value;
        // Harmony rebuilds setOffset on every Patch and Unpatch, so each toggle recompiles it,
        // with or without Rewrite.
        if (rewritten) harmony.Unpatch(target, HarmonyPatchType.Transpiler, Id);
        if (value)
            harmony.Patch(target, null, null, new HarmonyMethod(typeof(OriginVelocityFeature), nameof(Rewrite)));
        rewritten = value;
    }

    public static string Backend() { return "Resolve origin-shift velocity only for non-empty world-space emitters"; }
    public static long Applications() { return moved; }
    /// <summary>
    /// Order is passes, elapsed ticks, moved, velocityRequests.
    /// </summary>
    public static long[] ReadCounters() {
        return new[] { passes, elapsed, moved, velocityRequests };
    }

    /// <summary>
    /// __state carries the start timestamp from this prefix to the End postfix of the same call.
    /// </summary>
    static void Begin(out long __state) { __state = Stopwatch.GetTimestamp(); }
    static void End(long __state) { elapsed += Stopwatch.GetTimestamp() - __state; passes++; }
    /// <summary>
    /// Returning the exception unchanged makes Harmony rethrow it; clearing first stops a native
    /// enter without its leave from outliving the failed pass.
    /// </summary>
    static Exception RestoreScope(Exception __exception) {
        if (__exception != null) OriginPhaseTrace.clear_registered_particles();
        return __exception;
    }
    /// <summary>
    /// Called from the rewritten IL at the spot where the removed velocity block used to start.
    /// </summary>
    static void Moved() { moved++; }
    /// <summary>
    /// On a null Rigidbody the velocity local keeps its previous value and false is returned. The
    /// bool ends up in the local that stock code set to 0 just before loading the part.
    /// </summary>
    static bool Resolve(Part part, ref Vector3d velocity) {
        velocityRequests++;
        var body = part.Rigidbody;
        if (body == null) return false;
        velocity = body.velocity + Krakensbane.GetFrameVelocity();
        return true;
    }

    /// <summary>
    /// Only the explicit-operand forms are accepted, because the new instruction copies the
    /// operand; short forms such as stloc.0 have none and throw.
    /// </summary>
    static CodeInstruction ReadLocal(CodeInstruction store, OpCode opcode) {
        if (store.opcode != OpCodes.Stloc && store.opcode != OpCodes.Stloc_S)
            throw new InvalidOperationException("Unexpected floating-origin local assignment");
        return new CodeInstruction(opcode, store.operand);
    }

    /// <summary>
    /// Example: with a part whose first emitter has particles, the first arrival at the buffer read
    /// sees abort 0, sets it to 1, calls Resolve and stores its result. Later arrivals in the same
    /// visit branch straight to the copy. A part whose emitters never reach the read never asks for
    /// its velocity.
    /// </summary>
    static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> original,
                                                ILGenerator il) {
        var body = new List<CodeInstruction>(original);
        var readBody = AccessTools.PropertyGetter(typeof(Part), nameof(Part.Rigidbody));
        var velocityRead = AccessTools.PropertyGetter(typeof(Rigidbody), nameof(Rigidbody.velocity));
        var groups = AccessTools.DeclaredField(typeof(Part), nameof(Part.fxGroups));
        var buffer = AccessTools.DeclaredMethod(typeof(ParticleSystemExt), nameof(ParticleSystemExt.GetParticleBuffer));
        var count = AccessTools.PropertyGetter(typeof(ParticleSystem), nameof(ParticleSystem.particleCount));
        // load is the ldloc that pushes the part. The < 2 test also catches a missing call
        // (FindIndex gives -1, so load is -2) and leaves room for the ldc.i4.0 and stloc checked
        // before it.
        int load = body.FindIndex(i => i.Calls(readBody)) - 1;
        if (load < 2) throw new InvalidOperationException("Missing part-velocity read");
        int empty = body.FindIndex(load + 1, i => i.LoadsField(groups)) - 1; // Leave counter's ldloc.
        int derive = body.FindIndex(load + 1, i => i.Calls(velocityRead));
        int copy = body.FindIndex(empty + 1, i => i.Calls(buffer)) - 1; // Leave world's ldloc.
        int skip = body.FindIndex(empty + 1, i => i.Calls(count));
        // Pins the expected shape: velocity read inside the removed span, velocity stored just
        // before empty, the same local loaded at load and empty, the count call before the buffer
        // read, and no exception-block boundary on the two anchors.
        if (empty <= load || derive <= load || derive >= empty || copy <= empty || skip <= empty ||
            skip >= copy || !body[load].IsLdloc() || !body[load - 1].IsStloc() ||
            body[load - 2].opcode != OpCodes.Ldc_I4_0 || !body[empty - 1].IsStloc() ||
            !Equals(body[load].operand, body[empty].operand) || !body[copy].IsLdloc() ||
            body[load].blocks.Count != 0 || body[copy].blocks.Count != 0)
            throw new InvalidOperationException("Unexpected stock origin-shift particle layout");

        // Labels inside the span that will be deleted; any branch to them from outside would point
        // at removed code.
        var interior = new HashSet<Label>();
        for (int i = load + 1; i < empty; i++) {
            if (body[i].blocks.Count != 0)
                throw new InvalidOperationException("Exception region in part-velocity path");
            foreach (var label in body[i].labels) interior.Add(label);
        }
        // Switch instructions carry Label arrays, so they are checked separately from single
        // branches.
        for (int i = 0; i < body.Count; i++) if (i < load || i >= empty) {
            if (body[i].operand is Label label && interior.Contains(label))
                throw new InvalidOperationException("External jump into the part-velocity path");
            if (body[i].operand is Label[] dispatch && Array.Exists(dispatch, interior.Contains))
                throw new InvalidOperationException("External dispatch into the part-velocity path");
        }

        // abort is 0 until the first buffer read of a part visit, then 1 so later reads skip
        // Resolve.
        var abort = il.DeclareLocal(typeof(bool));
        var replace = il.DefineLabel();
        var start = new CodeInstruction(OpCodes.Ldc_I4_0);
        // The new first instruction takes over the labels of the removed part load, so branches
        // into the old block still land at its replacement.
        start.labels.AddRange(body[load].labels);
        var partLoad = new CodeInstruction(body[load].opcode, body[load].operand);
        var stale = new CodeInstruction(body[load - 1].opcode, body[load - 1].operand);
        var guard = new CodeInstruction(OpCodes.Ldloc, abort);
        // Moving the copy point's labels onto guard sends every jump to the copy through the check
        // first; the freed copy instruction gets replace as the brtrue target.
        guard.labels.AddRange(body[copy].labels);
        body[copy].labels.Clear();
        body[copy].labels.Add(replace);
        body.InsertRange(copy, new[] {
            guard, new CodeInstruction(OpCodes.Brtrue, replace),
            new CodeInstruction(OpCodes.Ldc_I4_1),
            new CodeInstruction(OpCodes.Stloc, abort),
            partLoad,
            ReadLocal(body[empty - 1], OpCodes.Ldloca),
            new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(OriginVelocityFeature), nameof(Resolve))),
            stale
        });
        // Runs after the insertion at copy; because copy lies beyond empty, inserting there first
        // leaves load and empty valid for the removal.
        body.RemoveRange(load, empty - load);
        body.InsertRange(load, new[] {
            start, new CodeInstruction(OpCodes.Stloc, abort),
            new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(OriginVelocityFeature), nameof(Moved)))
        });
        // Phase markers are added after the rewrite so their index checks see the final layout.
        OriginPhaseTrace.AddIfEnabled(body, il);
        if (Environment.GetEnvironmentVariable("QUAMEVIK_ORIGIN_REGISTERED_BATCH") == "1" &&
            !RegisteredParticleShift.TryInsert(body, il))
            Debug.LogWarning("[QUAMEVIK RegisteredParticleShift] Stock loop layout differs");
        return body;
    }
}

// Origin phase profiler. It records GetTimestamp ticks between markers placed before the stock
// FloatingOrigin.setOffset phases and, optionally, around the particle count, buffer read and write
// of the registered particle loop. A native library can bracket the registered-particle phase.
static partial class OriginPhaseTrace {
    /// <summary>
    /// Loaded by full path from the mod's payload folder in Install. Its entry points are called
    /// only after that load has succeeded.
    /// </summary>
    const string NativeIo = "QuamevikParticleCopyTrace.dll";
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern IntPtr LoadLibraryW(string path);
    [DllImport(NativeIo, CallingConvention = CallingConvention.Cdecl)]
    static extern void enter_registered_particles();
    [DllImport(NativeIo, CallingConvention = CallingConvention.Cdecl)]
    static extern void leave_registered_particles();
    [DllImport(NativeIo, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void clear_registered_particles();
    [DllImport(NativeIo, CallingConvention = CallingConvention.Cdecl)]
    unsafe static extern void snapshot_registered_io(ulong* counters);
    [DllImport(NativeIo, CallingConvention = CallingConvention.Cdecl)]
    unsafe static extern void snapshot_registered_fused(ulong* counters);

    static string output, ioOutput, fusedOutput;
    /// <summary>
    /// Indexed by phase in the same order as Names, seven slots each.
    /// </summary>
    static readonly long[] ticks = new long[7], calls = new long[7];
    // Registered-copy work: count, empty read, read, write; moved is the number of particles written.
    static readonly long[] registeredTicks = new long[4], registeredCalls = new long[4];
    /// <summary>
    /// coordinateTicks sums the time from the copy-start timestamp to the start of each
    /// SetParticles call.
    /// </summary>
    static long movedParticles, coordinateTicks;
    internal static readonly string[] Names = {
        "bodies", "vessels_and_part_emitters", "shared_effects", "registered_particles", "physical_objects", "terrain_shader_offset", "shift_event"
    };

    internal static void Install() {
        output = Environment.GetEnvironmentVariable("QUAMEVIK_ORIGIN_PHASE_TRACE");
        var io = Environment.GetEnvironmentVariable("QUAMEVIK_REGISTERED_IO_RESULT");
        // Native I/O tracing needs both a phase-trace path and an I/O result path, and a
        // successful library load; otherwise ioOutput stays null.
        if (!string.IsNullOrEmpty(output) && !string.IsNullOrEmpty(io) &&
            LoadLibraryW(System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/KerbalOverEngineering/PluginData/Payloads/" + NativeIo)) != IntPtr.Zero) {
            ioOutput = io;
            fusedOutput = Environment.GetEnvironmentVariable("QUAMEVIK_REGISTERED_FUSED_RESULT");
        }
        // Save is hooked to application quit only when a phase-trace path is set.
        if (!string.IsNullOrEmpty(output)) Application.quitting += Save;
    }

    /// <summary>
    /// Also decides in Install whether RestoreScope is attached as a finalizer.
    /// </summary>
    internal static bool RegisteredIoActive { get { return ioOutput != null; } }
    internal static bool RegisteredFusedActive { get { return !string.IsNullOrEmpty(fusedOutput); } }

    internal static void AddIfEnabled(List<CodeInstruction> body, ILGenerator il) {
        if (string.IsNullOrEmpty(output)) return;
        // Registered-loop instrumentation is tried only when the phase markers were placed.
        if (!TryAdd(body, il))
            Debug.LogWarning("[QUAMEVIK OriginPhaseTrace] Unexpected setOffset layout");
        else if (Environment.GetEnvironmentVariable("QUAMEVIK_ORIGIN_REGISTERED_TRACE") == "1" &&
                 !TryAddRegistered(body, il))
            Debug.LogWarning("[QUAMEVIK OriginPhaseTrace] Registered particle layout differs");
    }

    // Places a timestamp marker before each stock setOffset phase; every later marker records the
    // ticks since the previous one under its phase.
    internal static bool TryAdd(List<CodeInstruction> body, ILGenerator il) {
        var bodies = AccessTools.PropertyGetter(typeof(FlightGlobals), nameof(FlightGlobals.Bodies));
        var vessels = AccessTools.PropertyGetter(typeof(FlightGlobals), nameof(FlightGlobals.Vessels));
        var effects = AccessTools.DeclaredMethod(typeof(EffectBehaviour), nameof(EffectBehaviour.OffsetParticles), new[] { typeof(Vector3d) });
        var particles = AccessTools.DeclaredField(typeof(FloatingOrigin), nameof(FloatingOrigin.particleSystems));
        var objects = AccessTools.DeclaredField(typeof(FlightGlobals), nameof(FlightGlobals.physicalObjects));
        var terrain = AccessTools.PropertyGetter(typeof(FloatingOrigin), nameof(FloatingOrigin.TerrainShaderOffset));
        var fired = AccessTools.DeclaredField(typeof(GameEvents), nameof(GameEvents.onFloatingOriginShift));
        if (bodies == null || vessels == null || effects == null || particles == null || objects == null ||
            terrain == null || fired == null)
            return false;
        int g = body.FindIndex(i => i.Calls(effects));
        int e = body.FindIndex(i => i.LoadsField(particles));
        int p = body.FindIndex(i => i.LoadsField(objects));
        int t = body.FindIndex(i => i.Calls(terrain));
        int ev = body.FindIndex(i => i.LoadsField(fired));
        int r = body.FindLastIndex(i => i.opcode == OpCodes.Ret);
        // Anchors: five instructions before OffsetParticles, with ActiveVessel read right after
        // it; ldarg.0 before the particle field load; and exactly five instructions from the shift
        // event to the single final ret.
        if (g < 5 || e <= g || ev + 5 != r || r != body.Count - 1 || body[e - 1].opcode != OpCodes.Ldarg_0 || !body[g + 1].Calls(AccessTools.PropertyGetter(typeof(FlightGlobals), nameof(FlightGlobals.ActiveVessel))))
            return false;
        // Eight marker positions bound seven phases. Marker 0 only takes a timestamp, and marker i
        // records phase i - 1, so the marker at e - 1 closes shared_effects.
        var guard = new[] { body.FindIndex(i => i.Calls(bodies)), body.FindIndex(i => i.Calls(vessels)), g - 5, e - 1, p, t, ev, r };
        for (var i = 0; i < guard.Length; i++)
            if (guard[i] < 0 || i > 0 && guard[i] <= guard[i - 1] || body[guard[i]].blocks.Count != 0)
                return false;
        // An early ret between the first marker and the last would leave the later phases
        // unrecorded.
        for (var i = guard[0]; i < r; i++)
            if (body[i].opcode == OpCodes.Ret)
                return false;
        var ts = AccessTools.Method(typeof(Stopwatch), nameof(Stopwatch.GetTimestamp));
        var record = AccessTools.DeclaredMethod(typeof(OriginPhaseTrace), nameof(Record));
        var last = il.DeclareLocal(typeof(long));
        // Inserting from the last position down keeps every earlier position valid.
        for (var i = guard.Length - 1; i >= 0; i--) {
            var suffix = i == 0
                ? new[] { new CodeInstruction(OpCodes.Call, ts), new CodeInstruction(OpCodes.Stloc, last) }
                : new[] {
                    new CodeInstruction(OpCodes.Ldc_I4, i - 1), new CodeInstruction(OpCodes.Ldloc, last),
                    new CodeInstruction(OpCodes.Call, record), new CodeInstruction(OpCodes.Stloc, last)
                };
            int x = guard[i];
            // Moving labels to the marker's first instruction makes branches to a phase start run
            // its marker too.
            suffix[0].labels.AddRange(body[x].labels); body[x].labels.Clear();
            body.InsertRange(x, suffix);
        }
        return true;
    }

    // Routes the registered particle loop's count, buffer read and write through timed helpers and
    // takes a timestamp before the copy so the write can record the time spent in between.
    internal static bool TryAddRegistered(List<CodeInstruction> body, ILGenerator il) {
        var field = AccessTools.DeclaredField(typeof(FloatingOrigin), nameof(FloatingOrigin.particleSystems));
        var buffer = AccessTools.DeclaredMethod(typeof(ParticleSystemExt), nameof(ParticleSystemExt.GetParticleBuffer));
        var count = AccessTools.PropertyGetter(typeof(ParticleSystem), nameof(ParticleSystem.particleCount));
        var write = AccessTools.DeclaredMethod(typeof(ParticleSystem), nameof(ParticleSystem.SetParticles),
                                               new[] { typeof(ParticleSystem.Particle[]), typeof(int) });
        int start = body.FindIndex(i => i.LoadsField(field));
        if (start < 0 || buffer == null || count == null || write == null) return false;
        // Expected offsets from the buffer read: count call at -5, count store at -2, ble.s at +6,
        // count reload at +9.
        int read = body.FindIndex(start, i => i.Calls(buffer));
        int skip = read - 5;
        int exact = read + 9;
        int done = body.FindIndex(start, i => i.Calls(write));
        if (skip <= start || done <= exact || !body[skip].Calls(count) ||
            !body[read - 2].IsStloc() || body[read + 6].opcode != OpCodes.Ble_S ||
            !body[exact].IsLdloc() || !body[done - 1].IsLdloc() ||
            !Equals(body[exact].operand, body[read - 2].operand) ||
            !Equals(body[done - 1].operand, body[exact].operand))
            return false;
        int[] guard = { skip, read, exact, done };
        for (int i = 0; i < guard.Length; i++) {
            int x = guard[i];
            // Labelled anchors are refused because the edits below insert in front of them, and a
            // branch would skip the new code.
            if (body[x].labels.Count != 0 || body[x].blocks.Count != 0) return false;
        }
        var ts = AccessTools.Method(typeof(Stopwatch), nameof(Stopwatch.GetTimestamp));
        var last = il.DeclareLocal(typeof(long));
        var countLoad = new CodeInstruction(body[exact].opcode, body[exact].operand);
        // Edits go from the highest index down (done, exact, read, skip), so each insertion leaves
        // the lower indices valid. WriteRegistered receives the timestamp taken at exact as
        // copyStart.
        body[done].opcode = OpCodes.Call;
        body[done].operand = AccessTools.DeclaredMethod(typeof(OriginPhaseTrace), nameof(WriteRegistered));
        // The stack already holds system, particles and count for SetParticles, so pushing the
        // timestamp matches WriteRegistered's four parameters.
        body.Insert(done, new CodeInstruction(OpCodes.Ldloc, last));
        body.InsertRange(exact, new[] { new CodeInstruction(OpCodes.Call, ts), new CodeInstruction(OpCodes.Stloc, last) });
        body[read].operand = AccessTools.DeclaredMethod(typeof(OriginPhaseTrace), nameof(ReadRegistered));
        // Pushes the stored count as ReadRegistered's second argument.
        body.Insert(read, countLoad);
        // The instance getter becomes a static call taking the same system from the stack.
        body[skip].opcode = OpCodes.Call;
        body[skip].operand = AccessTools.DeclaredMethod(typeof(OriginPhaseTrace), nameof(CountRegistered));
        return true;
    }

    static int CountRegistered(ParticleSystem system) {
        long start = Stopwatch.GetTimestamp(); int value = system.particleCount;
        registeredTicks[0] += Stopwatch.GetTimestamp() - start; registeredCalls[0]++; return value;
    }
    /// <summary>
    /// Example: count 0 adds the elapsed ticks to slot 1; count 250 adds them to slot 2.
    /// </summary>
    static ParticleSystem.Particle[] ReadRegistered(ParticleSystem system, int count) {
        long start = Stopwatch.GetTimestamp(); var value = ParticleSystemExt.GetParticleBuffer(system);
        int phase = count > 0 ? 2 : 1; registeredTicks[phase] += Stopwatch.GetTimestamp() - start; registeredCalls[phase]++; return value;
    }
    static void WriteRegistered(ParticleSystem system, ParticleSystem.Particle[] particles, int count, long copyStart) {
        long start = Stopwatch.GetTimestamp(); system.SetParticles(particles, count);
        registeredTicks[3] += Stopwatch.GetTimestamp() - start;
        // movedParticles grows by count per write.
        coordinateTicks += start - copyStart; registeredCalls[3]++; movedParticles += count;
    }
    /// <summary>
    /// The returned end becomes the next phase's prior, so the native calls below are charged to
    /// the following phase. Phase 2 closes shared_effects, so entering here brackets
    /// registered_particles until phase 3 closes it.
    /// </summary>
    static long Record(int phase, long prior) {
        long end = Stopwatch.GetTimestamp();
        ticks[phase] += end - prior; calls[phase]++;
        if (ioOutput != null) {
            if (phase == 2) enter_registered_particles();
            else if (phase == 3) leave_registered_particles();
        }
        return end;
    }
}
