using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Quamevik.FlightPasses
{
    /// <summary>
    /// Physics ray queries of the owned module passes, answered once per physics step: the same
    /// ray asked again within a step (coincident thrust transforms, panels sharing a pivot) reuses
    /// the first answer.
    /// </summary>
    internal static class RayQueries
    {
        private readonly struct Query : System.IEquatable<Query>
        {
            private readonly Vector3 origin, direction;
            private readonly float distance;
            private readonly int mask;

            internal Query(Vector3 origin, Vector3 direction, float distance, int mask)
            {
                this.origin = origin; this.direction = direction; this.distance = distance; this.mask = mask;
            }

            // Exact components, not Unity's approximate vector equality.
            public bool Equals(Query other) => origin.Equals(other.origin) && direction.Equals(other.direction)
                && distance.Equals(other.distance) && mask == other.mask;

            public override bool Equals(object other) => other is Query query && Equals(query);

            public override int GetHashCode() =>
                origin.GetHashCode() ^ (direction.GetHashCode() * 397) ^ distance.GetHashCode() ^ mask;
        }

        private struct Answer
        {
            internal bool Hit;
            internal RaycastHit Info;
        }

        private static readonly Dictionary<Query, Answer> answers = new Dictionary<Query, Answer>();
        private static long answeredStep = -1;

        private static readonly MethodInfo StockRaycast = AccessTools.DeclaredMethod(typeof(Physics), "Raycast",
            new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });

        internal static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask)
        {
            // Answers of an earlier step are dropped on the first query of a new one.
            if (answeredStep != FlightClock.Step)
            {
                answers.Clear();
                answeredStep = FlightClock.Step;
            }
            Query query = new Query(origin, direction, distance, mask);
            if (!answers.TryGetValue(query, out Answer answer))
            {
                answer.Hit = Physics.Raycast(origin, direction, out answer.Info, distance, mask);
                answers.Add(query, answer);
            }
            hit = answer.Info;
            return answer.Hit;
        }

        /// <summary>
        /// Routes every Physics.Raycast of the exhaust pass through Cast. A body without one is
        /// not the reviewed pass, and the throw makes the group roll back.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Exhaust(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> body = new List<CodeInstruction>(instructions);
            MethodInfo cast = AccessTools.DeclaredMethod(typeof(RayQueries), nameof(Cast));
            int routed = 0;
            foreach (CodeInstruction instruction in body)
            {
                if (!instruction.Calls(StockRaycast)) { continue; }
                instruction.opcode = OpCodes.Call;
                instruction.operand = cast;
                routed++;
            }
            if (routed == 0) { throw new System.InvalidOperationException("No exhaust ray query found"); }
            return body;
        }

        /// <summary>
        /// Line of sight from the panel's pivot along the tracking direction. A hit names the part
        /// (or collider) in the way and reports no sight; the stock body is skipped.
        /// </summary>
        internal static bool Solar(ModuleDeployableSolarPanel __instance, Vector3 __0, ref string __1, ref bool __result)
        {
            Transform pivot = __instance.secondaryTransform;
            if (!Cast(pivot.position + __0 * __instance.raycastOffset, __0, out RaycastHit hit,
                __instance.raycastDistance, __instance.raycastMask))
            {
                __1 = "";
                __result = true;
                return false;
            }
            Part blocking = hit.collider.GetComponentInParent<Part>();
            __1 = blocking != null ? blocking.partInfo.title : hit.collider.name;
            __result = false;
            return false;
        }

        internal static void Reset()
        {
            answers.Clear();
            answeredStep = -1;
        }
    }
}
