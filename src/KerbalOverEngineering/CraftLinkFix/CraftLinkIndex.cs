/*
 * Speeds up craftID-to-part lookups while a ship loads by patching the game's loader with Harmony.
 * Apply checks the game assembly, then rewrites LoadShip so that its two lookups call
 * TopologyLookup, and inserts EndTopology before the call to InitializeModules. FindAttachedPart's
 * lookup is redirected to Lookup. A prefix opens a per-thread LinkScope and a finalizer closes it,
 * with nested loads stacking through parent. During the topology phase, a dictionary keyed by
 * craftID is built once per list instance and version. Every other lookup uses the stock linear
 * search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

using Setting = KerbalOverEngineering.Options.Settings;
namespace CraftLinkFix
{
	public sealed class LinkScope
	{
		/// <summary>
		/// Because current is per thread, loads on different threads keep separate scopes, and
		/// parent restores the enclosing scope when End runs.
		/// </summary>
		[ThreadStaticAttribute]
		static LinkScope current; LinkScope parent;
		readonly Dictionary<uint, Entry> index = new Dictionary<uint, Entry>();
		/// <summary>
		/// source and version identify the list the index was built from. topology is set by
		/// TopologyLookup and cleared by EndTopology, and the index is used only while it is set.
		/// </summary>
		List<Part> source; int version; bool topology;
		public static long IndexedLookups, IndexBuildReads, ReplacedLinearProbes, FallbackLookups;
		/// <summary>
		/// Reads List&lt;Part&gt;'s private version field through emitted IL, trying "_version"
		/// first and then "version". If neither exists as an int it throws, so Apply fails before
		/// anything is patched.
		/// </summary>
		static Func<List<Part>, int> MakeVersionReader()
		{
			Type list = typeof(List<Part>);
			FieldInfo field = AccessTools.Field(list, "_version") ?? AccessTools.Field(list, "version");
			if (field == null || field.FieldType != typeof(int)) throw new NotSupportedException("Unsupported part-list version.");
			DynamicMethod method = new DynamicMethod("RALNOTRA_PartListVersion", typeof(int), new Type[] { list }, typeof(LinkScope), true);
			ILGenerator generator = method.GetILGenerator();
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Ldfld, field);
			generator.Emit(OpCodes.Ret);
			return (Func<List<Part>, int>)method.CreateDelegate(typeof(Func<List<Part>, int>));
		}
		static readonly Func<List<Part>, int> Version = MakeVersionReader();
		/// <summary>
		/// Adding an item must change the version, or the index could not notice list edits, so
		/// patching is refused.
		/// </summary>
		public static void Validate()
		{
			List<Part> probe = new List<Part>();
			int before = Version(probe); probe.Add(null);
			if (Version(probe) == before) throw new NotSupportedException("Part-list edits do not invalidate the index.");
		}
		/// <summary>
		/// Harmony prefix that pushes a new scope and hands it to End through __state.
		/// </summary>
		public static void Begin(out LinkScope __state) { __state = new LinkScope { parent = current }; current = __state; }
		/// <summary>
		/// Harmony finalizer that pops and clears the scope whether LoadShip returned or threw.
		/// Returning __exception lets any exception propagate unchanged.
		/// </summary>
		public static Exception End(Exception __exception, LinkScope __state)
		{ if (__state != null) { current = __state.parent; __state.parent = null; __state.index.Clear(); __state.source = null; } return __exception; }
		public static void EndTopology() { if (current != null) { current.topology = false; current.source = null; current.index.Clear(); } }
		public static Part TopologyLookup(List<Part> parts, uint id) { if (current != null) current.topology = true; return Lookup(parts, id); }
		/// <summary>
		/// Returns null for id 0. The index is rebuilt when the list is a different instance or its
		/// version has changed, for example after a part is added.
		/// </summary>
		public static Part Lookup(List<Part> parts, uint id)
		{
			if (id == 0) return null;
			LinkScope scope = current;
			if (scope == null || !scope.topology || parts == null) return Fallback(parts, id);
			if (!ReferenceEquals(scope.source, parts) || scope.version != Version(parts))
			{
				scope.source = null; scope.index.Clear();
				for (int i = 0; i < parts.Count; i++)
				{
					Part part = parts[i]; IndexBuildReads++;
					// A null element abandons the build. source stays null, so the next call
					// retries.
					if (ReferenceEquals(part, null)) return Fallback(parts, id);
					// Parts with craftID 0 are not indexed, and a later duplicate craftID
					// overwrites an earlier one.
					if (part.craftID != 0) scope.index[part.craftID] = new Entry { Part = part, Index = i };
				}
				scope.source = parts; scope.version = Version(parts);
			}
			Entry entry;
			if (scope.index.TryGetValue(id, out entry))
			{
				// If the part's craftID changed after indexing, clearing source forces a rebuild
				// on the next call.
				if (entry.Part.craftID != id) { scope.source = null; return Fallback(parts, id); }
				// Counts the probes a linear search would have made; a hit at index 3 of 10 parts
				// adds 7.
				IndexedLookups++; ReplacedLinearProbes += parts.Count - entry.Index; return entry.Part;
			}
			return Fallback(parts, id);
		}
		static Part Fallback(List<Part> parts, uint id) { FallbackLookups++; return KSPUtil.GetPartByCraftID(parts, id); }
		struct Entry { public Part Part; public int Index; }
	}
	public static class Patch
	{
		const string Id = "local.kerbaloverengineering.craft-links";
		/// <summary>
		/// The only accepted ModuleVersionId for the game's assembly.
		/// </summary>
		static readonly Guid Supported = new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba");
		static readonly MethodInfo Find = typeof(KSPUtil).GetMethod("GetPartByCraftID", new Type[] { typeof(List<Part>), typeof(uint) });
		static Harmony harmony;
		public static MethodInfo ShipTarget() { return AccessTools.DeclaredMethod(typeof(ShipConstruct), "LoadShip", new Type[] { typeof(ConfigNode), typeof(uint), typeof(bool), typeof(string).MakeByRefType() }); }
		/// <summary>
		/// Returns early when the option is off or patching has already been done. harmony is
		/// assigned only after both patches succeed.
		/// </summary>
		public static void Apply()
		{
			if(!Setting.Enabled("Stock.CraftLinkIndex")) return;
			if (harmony != null) return; if (typeof(ShipConstruct).Assembly.ManifestModule.ModuleVersionId != Supported) throw new NotSupportedException("Unsupported KSP craft loader.");
			LinkScope.Validate();
			MethodInfo ship = ShipTarget(); MethodInfo attach = AccessTools.DeclaredMethod(typeof(AttachNode), "FindAttachedPart", new Type[] { typeof(List<Part>) });
			if (ship == null || attach == null) throw new NotSupportedException("Cannot find the part-link lookups expected by the craft loader.");
			// Dry-runs both transpilers on the original IL, so a count mismatch throws before
			// anything is patched.
			TranspileShip(PatchProcessor.GetOriginalInstructions(ship)).ToList();
			TranspileAttach(PatchProcessor.GetOriginalInstructions(attach)).ToList();
			Harmony instance = new Harmony(Id);
			try
			{
				instance.Patch(ship, prefix: new HarmonyMethod(typeof(LinkScope), "Begin"), finalizer: new HarmonyMethod(typeof(LinkScope), "End"),
					transpiler: new HarmonyMethod(typeof(Patch), "TranspileShip"));
				instance.Patch(attach, transpiler: new HarmonyMethod(typeof(Patch), "TranspileAttach"));
			}
			catch { instance.Unpatch(ship, HarmonyPatchType.All, Id); instance.Unpatch(attach, HarmonyPatchType.All, Id); throw; }
			harmony = instance;
			Debug.Log("[CraftLinkFix] Loaded 1.0.0: scoped craftID index during topology linking; stock callbacks and module initialization retained.");
		}
		public static IEnumerable<CodeInstruction> TranspileShip(IEnumerable<CodeInstruction> source)
		{
			var result = new List<CodeInstruction>(); int replaced = 0, boundary = 0;
			MethodInfo modules = AccessTools.DeclaredMethod(typeof(Part), "InitializeModules", Type.EmptyTypes);
			foreach (var original in source)
			{
				var instruction = new CodeInstruction(original);
				if (instruction.Calls(Find)) { instruction.opcode = OpCodes.Call; instruction.operand = typeof(LinkScope).GetMethod("TopologyLookup"); replaced++; }
				if (instruction.Calls(modules))
				{
					var end = new CodeInstruction(OpCodes.Call, typeof(LinkScope).GetMethod("EndTopology"));
					// Moving the labels and exception blocks onto the inserted call means jumps
					// and try regions that began at InitializeModules now begin at EndTopology.
					end.labels.AddRange(instruction.labels); instruction.labels.Clear(); end.blocks.AddRange(instruction.blocks); instruction.blocks.Clear();
					result.Add(end); boundary++;
				}
				result.Add(instruction);
			}
			// Exactly two lookups and one boundary are required.
			if (replaced != 2 || boundary != 1) throw new NotSupportedException("Expected two craft link lookups and one module-initialization boundary.");
			return result;
		}
		public static IEnumerable<CodeInstruction> TranspileAttach(IEnumerable<CodeInstruction> source)
		{
			var result = source.Select(c => new CodeInstruction(c)).ToList(); int replaced = 0;
			// Exactly one call is replaced. Lookup uses the index only during a scope's topology
			// phase.
			foreach (var instruction in result) if (instruction.Calls(Find)) { instruction.opcode = OpCodes.Call; instruction.operand = typeof(LinkScope).GetMethod("Lookup"); replaced++; }
			if (replaced != 1) throw new NotSupportedException("Cannot find the attachment lookup expected by the craft loader.");
			return result;
		}
	}
	[KSPAddon(KSPAddon.Startup.Instantly, true)]
	public sealed class Bootstrap : MonoBehaviour
	{
		/// <summary>
		/// If the "loading" startup option is off, Disarm is called and patching is skipped. A
		/// patch failure is logged and leaves the feature off, and the component removes itself
		/// after any attempt.
		/// </summary>
		public void Awake()
		{ if (!Quamevik.Menu.StartupOptions.Enabled("loading")) { Quamevik.Menu.StartupOptions.Disarm(this); return; } try { Patch.Apply(); } catch (Exception exception) { Debug.LogError("[CraftLinkFix] Disabled: " + exception); } Destroy(this); }
	}
}
