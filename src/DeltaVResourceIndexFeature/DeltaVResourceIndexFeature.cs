/*
 * Speeds up and traces, through Harmony, the stock delta-v collector that builds a list of engine
 * resource part groups. Install adds a timing prefix and postfix that stay in place. SetEnabled
 * adds or removes a transpiler that sends the collector's single lookup call and its single list
 * append through a dictionary keyed by persistent ID. That dictionary is built once the list
 * reaches eight entries. Capture mode applies the transpiler again, either to record only the
 * stock lookups or to check each indexed result against the stock one, and Begin and End write
 * per-call records to a binary file. Rewrite reads capture and validateCandidate when it patches,
 * so both must be set before Patch runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;

public static class DeltaVResourceIndexFeature
{
    /// <summary>
    /// Harmony ID under which this feature patches. Unpatch removes only the transpilers with this
    /// ID and leaves other owners' patches on the method.
    /// </summary>
    const string Owner = "ralnotra.research.deltav-resource-index";
    /// <summary>
    /// List size at which GetIndexed stops using stock lookups and builds the dictionary. Below it,
    /// no dictionary is allocated.
    /// </summary>
    const int Threshold = 8;
    static Harmony harmony;
    static MethodInfo target;
    static bool enabled;
    /// <summary>
    /// Number of dictionaries built, at most one per collector call that reached the threshold. It
    /// is incremented with Interlocked.
    /// </summary>
    static long applications;
    static long sampledCalls;
    static long sampledTicks;
    static BinaryWriter capture;
    static int captureThread;
    static int batches;
    /// <summary>
    /// During capture, true makes Rewrite emit VerifyLookup and false makes it emit the record-only
    /// CaptureLookup.
    /// </summary>
    static bool validateCandidate;
    static string networkLog;
    /// <summary>
    /// Lookups recorded during one captured call. It is non-null only between Begin and End on the
    /// capture thread, for the first 64 calls.
    /// </summary>
    static List<Lookup> pending;

    /// <summary>
    /// Refuses unless the target carries patches from exactly the engine-group owner and no
    /// transpiler, so this rewrite is the only IL change. Status is returned as a string rather
    /// than thrown.
    /// </summary>
    public static string Install()
    {
        target = AccessTools.DeclaredMethod(typeof(DeltaVStageInfo), "GetEngineResourceParts");
        if (target == null) return "Stock delta-v resource collector unavailable or already owned";
        Patches p = Harmony.GetPatchInfo(target);
        if (p == null || p.Owners.Count != 1 ||
            !p.Owners.Contains("ralnotra.research.deltav-identical-engine-groups") || p.Transpilers.Count != 0)
            return "Expected StockOverEngineering engine-group owner";
        Type host = typeof(DeltaVResourceIndexFeature);
        harmony = new Harmony(Owner);
        harmony.Patch(target, prefix: new HarmonyMethod(host, "Begin"),
            postfix: new HarmonyMethod(host, "End"));
        return "Installed";
    }

    public static string Backend() { return "Ordered persistent-ID lookup for stock delta-v fuel groups"; }
    public static long Applications() { return applications; }
    /// <summary>
    /// Slots hold the call count, the total Stopwatch ticks, and two zeros.
    /// </summary>
    public static long[] ReadCounters() { return new long[] { sampledCalls, sampledTicks, 0, 0 }; }

    /// <summary>
    /// Repeating the current value does nothing. The flag is set only after the patch change
    /// succeeds.
    /// </summary>
    public static void SetEnabled(bool value)
    {
        if (enabled == value) return;
        if (value) Patch(); else Unpatch();
        enabled = value;
    }

    static void Patch()
    { harmony.Patch(target, transpiler: new HarmonyMethod(typeof(DeltaVResourceIndexFeature), "Rewrite")); }

    static void Unpatch()
    { harmony.Unpatch(target, HarmonyPatchType.Transpiler, Owner); }

    /// <summary>
    /// Removes an enabled transpiler first, then sets the thread and mode, so the Patch at the end
    /// emits the capture variant. CreateNew throws if the file already exists. Setting the
    /// environment variable to "1" selects the record-only mode.
    /// </summary>
    public static void StartCapture(string path)
    {
        if (capture != null) throw new InvalidOperationException("Capture already open");
        if (enabled) Unpatch();
        captureThread = Thread.CurrentThread.ManagedThreadId;
        validateCandidate = Environment.GetEnvironmentVariable("RALNOTRA_STOCK_CAPTURE_ONLY") != "1";
        networkLog = path + ".networks.tsv";
        capture = new BinaryWriter(File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
        // Fixed header integer at the start of the file, written before any batch.
        capture.Write(0x31495244);
        batches = 0;
        Patch();
    }

    public static void StopCapture()
    {
        // Patching again after capture is cleared makes Rewrite emit GetIndexed once more.
        Unpatch(); capture.Dispose(); capture = null; validateCandidate = false;
        pending = null;
        if (enabled) Patch();
    }

    /// <summary>
    /// Found is the index of the returned entry in the list at the moment of lookup, or -1 when the
    /// lookup returned null.
    /// </summary>
    struct Lookup { internal uint Key; internal bool Live; internal int Found; }

    /// <summary>
    /// __0 is the engine list. Only calls on the capture thread start a batch, up to 64. The
    /// networks are logged for the first three batches when validating, and the start time is
    /// passed to End through __state.
    /// </summary>
    static void Begin(List<DeltaVEngineInfo> __0, out long __state)
    {
        bool capturing = capture != null && Thread.CurrentThread.ManagedThreadId == captureThread;
        if (capturing && batches < 64)
        {
            pending = new List<Lookup>();
            if (validateCandidate && batches < 3) InspectNetworks(__0);
        }
        __state = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Timing is counted for every call on every thread. Each batch holds the lookup count, then
    /// Live, Key and Found per lookup, then the result count, then Live and persistent ID per
    /// entry, with 0 as the ID when the part is null.
    /// </summary>
    static void End(long __state, List<DeltaVEngineResourcePartInfo> __result)
    {
        long ticks = Stopwatch.GetTimestamp() - __state;
        Interlocked.Increment(ref sampledCalls); Interlocked.Add(ref sampledTicks, ticks);
        if (capture == null || pending == null || Thread.CurrentThread.ManagedThreadId != captureThread) return;
        capture.Write(pending.Count);
        foreach (var q in pending) { capture.Write(q.Live); capture.Write(q.Key); capture.Write(q.Found); }
        capture.Write(__result.Count);
        foreach (DeltaVEngineResourcePartInfo c in __result)
        {
            Part p = c.resourcePart.part;
            bool live = p != null;
            capture.Write(live); capture.Write((uint)(live ? (int)p.persistentId : 0));
        }
        // Clearing pending stops RecordLookup until the next Begin. Batches counts only the calls
        // that were written.
        capture.Flush(); pending = null; batches++;
    }

    /// <summary>
    /// Groups engines by the reference of their crossfeed set, since HashSet keys compare by
    /// reference. It counts engines whose propellants match an engine already kept in the same set.
    /// For example, three engines sharing one set, two of them alike, give 1 set reference and 1
    /// identical query.
    /// </summary>
    static void InspectNetworks(List<DeltaVEngineInfo> engines)
    {
        var networks = new Dictionary<HashSet<Part>, List<DeltaVEngineInfo>>();
        int identical = 0;
        foreach (DeltaVEngineInfo engine in engines)
        {
            HashSet<Part> set = engine.partInfo.part.simulationCrossfeedPartSet.GetParts();
            List<DeltaVEngineInfo> list; if (!networks.TryGetValue(set, out list))
            { list = new List<DeltaVEngineInfo>(); networks.Add(set, list); }
            if (list.Exists(delegate(DeltaVEngineInfo other) { return SameResources(engine, other); }))
                identical++;
            else list.Add(engine);
        }
        using (StreamWriter log = File.AppendText(networkLog))
        {
            if (batches == 0) log.WriteLine("batch\tengines\tset_references\tidentical_resource_queries");
            log.WriteLine(batches + "\t" + engines.Count + "\t" + networks.Count + "\t" + identical);
        }
    }

    /// <summary>
    /// Order-sensitive comparison: the same propellant IDs in a different order count as different.
    /// </summary>
    static bool SameResources(DeltaVEngineInfo a, DeltaVEngineInfo b)
    {
        if (a.propellantInfo.Count != b.propellantInfo.Count) return false;
        for (int j = 0; j < a.propellantInfo.Count; j++)
            if (a.propellantInfo[j].propellant.id != b.propellantInfo[j].propellant.id) return false;
        return true;
    }

    static DeltaVEngineResourcePartInfo CaptureLookup(List<DeltaVEngineResourcePartInfo> list, DeltaVPartInfo part)
    {
        // Takes the same arguments as the stock Get, so Rewrite swaps only the call operand and
        // leaves the stack unchanged.
        DeltaVEngineResourcePartInfo result = list.Get(part); RecordLookup(list, part, result); return result;
    }

    /// <summary>
    /// Runs both the indexed and the stock lookup on every call and throws if they return different
    /// objects.
    /// </summary>
    static DeltaVEngineResourcePartInfo VerifyLookup(
        List<DeltaVEngineResourcePartInfo> list, DeltaVPartInfo part,
        ref Dictionary<uint, DeltaVEngineResourcePartInfo> index)
    {
        DeltaVEngineResourcePartInfo actual = GetIndexed(list, part, ref index);
        DeltaVEngineResourcePartInfo stock = list.Get(part);
        if (!ReferenceEquals(actual, stock)) throw new InvalidOperationException("Delta-v resource index chose a different group");
        RecordLookup(list, part, actual);
        return actual;
    }

    static void RecordLookup(List<DeltaVEngineResourcePartInfo> list, DeltaVPartInfo part, DeltaVEngineResourcePartInfo result)
    {
        if (pending == null || Thread.CurrentThread.ManagedThreadId != captureThread) return;
        bool live = part.part != null;
        pending.Add(new Lookup {
            Live = live, Key = live ? part.part.persistentId : 0,
            Found = result == null ? -1 : list.IndexOf(result)
        });
    }

    /// <summary>
    /// The ref points at a local that starts null in each collector call, so the dictionary lasts
    /// for one call only. For example, with 7 entries this returns Get. The first lookup after the
    /// 8th append builds the dictionary from all 8 entries, and Append keeps it current from then
    /// on.
    /// </summary>
    static DeltaVEngineResourcePartInfo GetIndexed(
        List<DeltaVEngineResourcePartInfo> list, DeltaVPartInfo part,
        ref Dictionary<uint, DeltaVEngineResourcePartInfo> index)
    {
        if (index == null && list.Count < Threshold) return list.Get(part);
        // Once on the indexed path, a lookup without a Part object resolves to null.
        if (part.part == null) return null;
        if (index == null)
        {
            index = new Dictionary<uint, DeltaVEngineResourcePartInfo>(list.Count * 2);
            Interlocked.Increment(ref applications);
            foreach (DeltaVEngineResourcePartInfo value in list)
            {
                Part owner = value.resourcePart.part;
                // Keeps the first entry for each ID, so a repeated ID resolves to the earliest
                // entry in list order.
                if (owner != null && !index.ContainsKey(owner.persistentId))
                    index.Add(owner.persistentId, value);
            }
        }
        DeltaVEngineResourcePartInfo found;
        return index.TryGetValue(part.part.persistentId, out found) ? found : null;
    }

    static void Append(List<DeltaVEngineResourcePartInfo> list, DeltaVEngineResourcePartInfo entry,
        Dictionary<uint, DeltaVEngineResourcePartInfo> index)
    {
        // Until the dictionary exists, this is a plain Add. After that, each entry with a Part
        // also goes into the dictionary, so it stays in step with the list.
        list.Add(entry); if (index == null) return; Part p = entry.resourcePart.part;
        if (p != null) index.Add(p.persistentId, entry);
    }

    static IEnumerable<CodeInstruction> Rewrite(
        IEnumerable<CodeInstruction> original, ILGenerator generator)
    {
        var code = new List<CodeInstruction>(original);
        MethodInfo stock = AccessTools.DeclaredMethod(typeof(DeltaVEngineResourcePartExtensions), "Get");
        MethodInfo add = AccessTools.DeclaredMethod(typeof(List<DeltaVEngineResourcePartInfo>), "Add");
        Type host = typeof(DeltaVResourceIndexFeature);
        // Both calls must be unique, and Get must take ldloc.0 and another ldloc as its arguments,
        // outside exception blocks. Otherwise Rewrite throws and Harmony rejects the patch.
        int lookup = code.FindIndex(op => op.Calls(stock));
        int append = code.FindIndex(op => op.Calls(add));
        bool known = stock != null && lookup >= 2 && append > lookup &&
            code.FindLastIndex(op => op.Calls(stock)) == lookup &&
            code.FindLastIndex(op => op.Calls(add)) == append &&
            code[lookup - 2].opcode == OpCodes.Ldloc_0 && code[lookup - 1].IsLdloc() &&
            code[lookup].blocks.Count == 0 && code[append].blocks.Count == 0;
        if (!known) throw new InvalidOperationException("Unknown stock delta-v resource collector");

        if (capture != null && !validateCandidate)
        {
            // The record-only variant changes the call target and nothing else.
            code[lookup].operand = AccessTools.DeclaredMethod(host, "CaptureLookup");
            return code;
        }

        // Keep every stock comparison chronological. Build the lookup
        // index once the stock list reaches the threshold.
        LocalBuilder partResourceIndex = generator.DeclareLocal(
            typeof(Dictionary<uint, DeltaVEngineResourcePartInfo>));
        // Append is static, so callvirt becomes call. Its arguments are the list, the entry, and
        // the index local loaded just before the call.
        code[append].opcode = OpCodes.Call;
        code[append].operand = AccessTools.DeclaredMethod(host, "Append");
        var localArgument = new CodeInstruction(OpCodes.Ldloc, partResourceIndex);
        // Moving the labels makes any jump that targeted the call also run the inserted load.
        localArgument.labels.AddRange(code[append].labels);
        code[append].labels.Clear();
        // The append site is edited first because it comes after the lookup, so the insert leaves
        // the lookup's position valid.
        code.Insert(append, localArgument);
        code[lookup].operand = AccessTools.DeclaredMethod(host, validateCandidate ? "VerifyLookup" : "GetIndexed");
        // The local's address is passed so that GetIndexed can store the dictionary it builds for
        // later lookups.
        var referenceArgument = new CodeInstruction(OpCodes.Ldloca, partResourceIndex);
        referenceArgument.labels.AddRange(code[lookup].labels);
        code[lookup].labels.Clear();
        code.Insert(lookup, referenceArgument);
        return code;
    }
}
