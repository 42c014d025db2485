/*
 * Redirects stock PQSMod_VoronoiCraters.OnVertexBuildHeight from LibNoise.Voronoi.GetValue to the
 * static PqsVoronoiOrdered.Evaluate. PqsVoronoiOrdered holds the cell mapping, the per-axis
 * squared-distance ordering, a hash jitter and a nearest-candidate record. At the main menu, Awake
 * checks that every dependency exists unpatched, that GetValue makes the expected ValueNoise calls
 * and that the hash method contains the expected constants. It also requires Evaluate to return
 * bit-identical results on sample points. Only then does it install UseOrderedSearch; any failure
 * unpatches this owner and logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Quamevik.Menu
{
    internal static partial class PqsVoronoiOrdered
    {
        /// <summary>
        /// Positive inputs truncate, while zero and negatives truncate and then subtract one: 2.7
        /// gives 2 and -0.3 gives -1, while 0.0 gives -1 and -2.0 gives -3.
        /// </summary>
        static int Cell(double coordinate)
            => coordinate > 0.0 ? (int)coordinate : (int)coordinate - 1;

        /// <summary>
        /// Slots 0, 1 and 4 take squared distances to origin-1, origin and origin+1; slots 2 and 3
        /// are zero. For point 3.3 with origin 3, lower becomes 1.69, 0.09, 0, 0, 0.49 and order
        /// becomes 2, 3, 1, 4, 0, with ties favouring slot 1.
        /// </summary>
        unsafe static void AxisOrder(double point, int origin, double* lower, int* order)
        {
            double lowerBias = point - (origin - 1.0);
            double centre = point - origin;
            double upperBias = origin + 1.0 - point;
            lower[0] = lowerBias * lowerBias;
            lower[1] = centre * centre;
            lower[2] = 0.0;
            lower[3] = 0.0;
            lower[4] = upperBias * upperBias;
            bool lowerFirst = lower[1] <= lower[4];
            order[0] = 2;
            order[1] = 3;
            order[2] = lowerFirst ? 1 : 4;
            order[3] = lowerFirst ? 4 : 1;
            order[4] = 0;
        }

        /// <summary>
        /// Returns 1.0 - a/2^30 for a masked 31-bit a, so a = 0 gives 1.0, a = 2^30 gives 0.0, and
        /// the largest a gives just above -1.0.
        /// </summary>
        static double Jitter(int hash)
        {
            int a = hash & 2147483647;
            a = (a >> 13) ^ a;
            // Intermediate products can exceed the int range; the final mask clears the sign bit,
            // so a ends between 0 and 2147483647.
            a = ((a * ((a * a * 60493) + 19990303) + 1376312589) & 2147483647);
            return 1.0 - (a / 1073741824.0);
        }

        struct Nearest
        {
            internal double Distance, X, Y, Z;
            internal int CellOrder;
        }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class StockPqsVoronoiCrater : MonoBehaviour
    {
        const string Owner = "StockOverEngineering.Stock.PqsVoronoiCrater";
        /// <summary>
        /// Overload signatures: GetValue takes three doubles, and ValueNoise is matched in both its
        /// four-int and three-int forms.
        /// </summary>
        static readonly Type[] Coordinates = { typeof(double), typeof(double), typeof(double) };
        static readonly Type[] CellAndSeed = { typeof(int), typeof(int), typeof(int), typeof(int) };
        static readonly Type[] Cell = { typeof(int), typeof(int), typeof(int) };

        void Awake()
        {
            var harmony = new Harmony(Owner);
            try
            {
                // This return still runs the finally, so Disarm happens whether or not the option
                // is on, and harmony holds no patches.
                if (!StartupOptions.Enabled("terrain")) return;
                var target = AccessTools.DeclaredMethod(
                    typeof(PQSMod_VoronoiCraters), "OnVertexBuildHeight", new[] { typeof(PQS.VertexBuildData) });
                var getValue = AccessTools.DeclaredMethod(typeof(LibNoise.Voronoi), "GetValue", Coordinates);
                var hash = AccessTools.DeclaredMethod(typeof(LibNoise.ValueNoiseBasis), "IntValueNoise", CellAndSeed);
                var withSeed = AccessTools.DeclaredMethod(typeof(LibNoise.ValueNoiseBasis), "ValueNoise", CellAndSeed);
                var withoutSeed = AccessTools.DeclaredMethod(typeof(LibNoise.ValueNoiseBasis), "ValueNoise", Cell);
                var dependencies = new[] { target, getValue, hash, withSeed, withoutSeed };
                // The replacement is checked only against the unmodified IL and behaviour of these
                // methods, so any existing patch cancels the install.
                if (dependencies.Any(method => method == null || Harmony.GetPatchInfo(method) != null))
                    throw new NotSupportedException("The stock crater noise source is unavailable or already patched.");
                var instructions = PatchProcessor.GetOriginalInstructions(getValue);
                // The call counts act as a shape fingerprint of GetValue: three seeded ValueNoise
                // calls and one unseeded call.
                if (instructions.Count(code => code.Calls(withSeed)) != 3
                    || instructions.Count(code => code.Calls(withoutSeed)) != 1
                    || !HashMatches(hash) || !SampleMatches())
                    throw new NotSupportedException("The stock Voronoi noise implementation has changed.");
                harmony.Patch(target, transpiler: new HarmonyMethod(
                    typeof(StockPqsVoronoiCrater), nameof(UseOrderedSearch)));
                Debug.Log("[QUAMEVIK PQS Voronoi] Stock crater height uses ordered, bounded cell search.");
            }
            catch (Exception error)
            {
                harmony.UnpatchAll(Owner);
                Debug.LogWarning("[QUAMEVIK PQS Voronoi] " + error.Message);
            }
            finally { StartupOptions.Disarm(this); }
        }

        static bool HashMatches(System.Reflection.MethodInfo target)
        {
            // Every ldc.i4 operand is gathered into a set, and all eight listed values must
            // appear; extra constants do not matter.
            var constants = new HashSet<int>(PatchProcessor.GetOriginalInstructions(target)
                .Where(code => code.opcode == OpCodes.Ldc_I4)
                .Select(code => (int)code.operand));
            return new[] { 1619, 31337, 6971, 1013, 60493, 19990303, 1376312589, 2147483647 }
                .All(constants.Contains);
        }

        /// <summary>
        /// The comparison is bit for bit, so -0.0 against 0.0 fails. Three seeds, two distance
        /// modes and eight points make 48 comparisons.
        /// </summary>
        static bool SampleMatches()
        {
            double[] values = { -1.0, -0.8, -0.25, 0.0, 0.125, 0.5, 0.87, 1.0 };
            foreach (int seed in new[] { 0, -71231, 2147483647 })
            {
                foreach (bool enableDistance in new[] { true, false })
                {
                    var noise = new LibNoise.Voronoi(47.0, 0.125, seed, enableDistance);
                    for (int i = 0; i < values.Length; i++)
                    {
                        // y and z read three and five slots further along with wraparound, so i =
                        // 6 samples (0.87, -0.8, 0.0).
                        double x = values[i], y = values[(i + 3) % values.Length], z = values[(i + 5) % values.Length];
                        if (BitConverter.DoubleToInt64Bits(noise.GetValue(x, y, z))
                            != BitConverter.DoubleToInt64Bits(PqsVoronoiOrdered.Evaluate(noise, x, y, z)))
                            return false;
                    }
                }
            }
            return true;
        }

        static IEnumerable<CodeInstruction> UseOrderedSearch(IEnumerable<CodeInstruction> source)
        {
            var original = AccessTools.DeclaredMethod(
                typeof(LibNoise.Voronoi), "GetValue", Coordinates);
            var replacement = AccessTools.DeclaredMethod(
                typeof(PqsVoronoiOrdered), nameof(PqsVoronoiOrdered.Evaluate));
            var code = source.Select(item => new CodeInstruction(item)).ToList();
            var call = code.Single(instruction => instruction.Calls(original));
            // Single has already thrown on zero or several GetValue calls. A call inside an
            // exception block, or one made with any other opcode, is refused here.
            if (call.blocks.Count != 0 || (call.opcode != OpCodes.Callvirt && call.opcode != OpCodes.Call))
                throw new NotSupportedException("The stock crater noise call site has changed.");
            // The static evaluator takes the noise receiver as its first argument, followed by the coordinates.
            call.opcode = OpCodes.Call;
            // Only the opcode and operand change, so labels that jump to this call still land on
            // it.
            call.operand = replacement;
            return code;
        }
    }
}
