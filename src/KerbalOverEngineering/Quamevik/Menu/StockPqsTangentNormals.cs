/*
 * Rewrites stock PQS.BuildTangents so that the quad mesh's normals come from a local filled in a
 * new prologue, not from the getter inside the body. Awake runs once and only disarms when the
 * terrain option is off. It refuses a target that is missing, non-static or already patched, then
 * installs ReadNormalsOnce. A failure unpatches this owner and keeps the message in
 * UnavailableReason. Before splicing anything in, the transpiler proves a single normals read from
 * the PQ argument's mesh field and no stores to that field or to cacheVertCount. It also requires
 * that there are no exception blocks and that the only calls are the getter, the tangents setter
 * and four Vector3 helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Quamevik.Menu
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class StockPqsTangentNormals : MonoBehaviour
    {
        const string Owner = "StockOverEngineering.Stock.PqsTangentNormals";
        internal static string UnavailableReason { get; private set; }

        void Awake()
        {
            // The early return sits before the try, so the finally below never runs on this path
            // and Disarm has to be called here.
            if (!StartupOptions.Enabled("terrain"))
            {
                StartupOptions.Disarm(this);
                return;
            }
            var harmony = new Harmony(Owner);
            try
            {
                var target = AccessTools.DeclaredMethod(typeof(PQS), "BuildTangents",
                    new[] { typeof(PQ) });
                // The prologue reads the quad with ldarg.0, which is the PQ argument only in a
                // static method; an instance method would put this there instead.
                if (target == null || !target.IsStatic || Harmony.GetPatchInfo(target) != null)
                    throw new NotSupportedException("Stock PQS tangent building is unavailable or already patched.");
                harmony.Patch(target, transpiler: Patch(nameof(ReadNormalsOnce)));
                Debug.Log("[QUAMEVIK PQS Tangents] Reads mesh normals once per terrain quad.");
            }
            catch (Exception error)
            {
                harmony.UnpatchAll(Owner);
                UnavailableReason = error.Message;
                Debug.LogWarning("[QUAMEVIK PQS Tangents] " + error.Message);
            }
            finally { StartupOptions.Disarm(this); }
        }

        static HarmonyMethod Patch(string name)
            => new HarmonyMethod(typeof(StockPqsTangentNormals), name);

        // The quad mesh normals are read once into a local, and only when cacheVertCount is positive.
        internal static IEnumerable<CodeInstruction> ReadNormalsOnce(
            IEnumerable<CodeInstruction> input, ILGenerator generator)
        {
            var code = input.Select(instruction => new CodeInstruction(instruction)).ToList();
            var count = AccessTools.DeclaredField(typeof(PQS), "cacheVertCount");
            var mesh = AccessTools.DeclaredField(typeof(PQ), "mesh");
            var getter = typeof(Mesh).GetProperty("normals").GetGetMethod();
            var setter = typeof(Mesh).GetProperty("tangents").GetSetMethod();
            // Single throws unless the normals getter is called exactly once.
            int meshRead = Enumerable.Range(0, code.Count)
                .Single(index => code[index].Calls(getter));
            // The getter must follow ldarg.0 and ldfld mesh, because those loads are what the
            // prologue copies. Labels on the field load or the getter would send jumps to
            // rewritten instructions, and a store to mesh or cacheVertCount could make the early
            // read disagree with the original one.
            if (count == null || count.FieldType != typeof(int) || !count.IsStatic
                || mesh == null || mesh.FieldType != typeof(Mesh)
                || meshRead < 2 || code[meshRead - 2].opcode != OpCodes.Ldarg_0
                || code[meshRead - 1].opcode != OpCodes.Ldfld
                || !object.Equals(code[meshRead - 1].operand, mesh)
                || code.Any(instruction => instruction.blocks.Count != 0)
                || code.Skip(meshRead - 1).Take(2).Any(instruction => instruction.labels.Count != 0)
                || code.Count(instruction => instruction.Calls(setter)) != 1
                || code.Any(instruction =>
                    (instruction.opcode == OpCodes.Stfld && object.Equals(instruction.operand, mesh))
                    || (instruction.opcode == OpCodes.Stsfld && object.Equals(instruction.operand, count))))
            {
                throw new NotSupportedException("The stock PQS normal input has changed.");
            }
            // Allowing only the normals getter, the tangents setter and Vector3's get_zero,
            // OrthoNormalize, Cross and Dot means no call in the body can replace the mesh's
            // normals before the old read site. An operand that is not a MethodInfo throws too.
            foreach (var instruction in code.Where(item =>
                item.opcode == OpCodes.Call || item.opcode == OpCodes.Callvirt))
            {
                var target = instruction.operand as MethodInfo;
                if (target == getter || target == setter) continue;
                if (target == null || target.DeclaringType != typeof(Vector3)
                    || (target.Name != "get_zero" && target.Name != "OrthoNormalize"
                        && target.Name != "Cross" && target.Name != "Dot"))
                    throw new NotSupportedException("PQS may modify the input mesh while building tangents.");
            }

            // The local lives for the whole call and keeps its default null whenever the prologue
            // skips the read.
            var local = generator.DeclareLocal(typeof(Vector3[]));
            var start = generator.DefineLabel();
            // Labelling the old first instruction gives the guard a target just past the prologue.
            code[0].labels.Add(start);
            // ldarg.0 and ldfld turn into nops rather than being removed, which keeps later
            // indices stable. The getter call becomes an ldloc that leaves the same Vector3[] on
            // the stack.
            code[meshRead - 2].opcode = OpCodes.Nop;
            code[meshRead - 2].operand = null;
            code[meshRead - 1].opcode = OpCodes.Nop;
            code[meshRead - 1].operand = null;
            code[meshRead].opcode = OpCodes.Ldloc;
            code[meshRead].operand = local;
            // The guard compares signed ints, so a cacheVertCount of 0 or less branches to start
            // without touching the mesh, while 1 or more runs the three loads and stores the
            // array.
            code.InsertRange(0, new[]
            {
                new CodeInstruction(OpCodes.Ldsfld, count),
                new CodeInstruction(OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Ble, start),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, mesh),
                new CodeInstruction(OpCodes.Callvirt, getter),
                new CodeInstruction(OpCodes.Stloc, local),
            });
            return code;
        }
    }
}
