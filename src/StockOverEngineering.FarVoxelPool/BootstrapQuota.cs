using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Quamevik.FarVoxelPool {
    public sealed partial class Bootstrap {
        /// <summary>
        /// The quota is the one load of a static int field of the voxel type in VoxelSetup (the
        /// bound of its chunk pre-allocation loop). Returns its index, or -1 when there is none or
        /// more than one, so an unknown shape is never rewritten.
        /// </summary>
        static int FindQuota(List<CodeInstruction> code, Type voxel) {
            int found = -1;
            for (int i = 0; i < code.Count; i++) {
                if (code[i].opcode != OpCodes.Ldsfld || !(code[i].operand is FieldInfo field) ||
                    field.DeclaringType != voxel || field.FieldType != typeof(int)) continue;
                if (found >= 0) return -1;
                found = i;
            }
            return found;
        }
    }
}
