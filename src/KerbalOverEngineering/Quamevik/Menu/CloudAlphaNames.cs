/*
 * Speeds up an externally loaded texture wrapper's alpha-mask setter by patching it with a Harmony
 * transpiler, so shader property names come from cached tables instead of being concatenated on
 * every call. Awake finds the setter and the wrapper's int-backed mask enum field, then builds the
 * name tables, resolves shader ids and only then applies the patch, because each step reads what
 * the one before it filled. The rewritten IL calls back into PropertyName, PropertyId and
 * ChannelName, which read those static tables. If the setter's IL does not match, Rewrite throws,
 * and Awake removes the patch and records the message.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;
using UnityEngine;

namespace Quamevik.Menu
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class CloudAlphaNames : MonoBehaviour
    {
        /// <summary>
        /// Harmony id used both to patch and to unpatch on failure.
        /// </summary>
        private const string PatchId = "StockOverEngineering.Eve.AlphaNames";

        /// <summary>
        /// Holds the exception message when setup fails, and stays null otherwise; the
        /// compatibility checks run before the option check, so it is set even when the option is
        /// off.
        /// </summary>
        internal static string UnavailableReason { get; private set; }
        /// <summary>
        /// Order matters: a prefix's position is the constant written into the patched IL and
        /// indexes matches, and positions 1 and 2 are the ones that get shader ids.
        /// </summary>
        private static readonly string[] Prefixes = { "ALPHAMAP_", "alphaMask",  "useAlphaMask",  "ALPHAMAP_N_" };
        private static Type maskType;
        private static string[][] channels, properties;
        /// <summary>
        /// Shader ids for prefixes 1 and 2 only, stored at prefix - 1, each with 18 entries:
        /// indices 0–16 and then the 999 slot.
        /// </summary>
        private static int[][] propertyIds;
        private static Func<string, int> getPropertyId;
        /// <summary>
        /// Indices 0 to CommonLast and FlowIndex are cached; any other index builds its name at
        /// call time.
        /// </summary>
        private const int CommonLast = 16, FlowIndex = 999;

        private void Awake()
        {
            try
            {
                var loader = CloudDdsUpload.FindLoader();
                var assembly = loader == null ? null : loader.DeclaringType.Assembly;
                var wrapper = assembly == null ? null : assembly.GetType("Utils.TextureWrapper", false);
                var setter = wrapper == null ? null : AccessTools.DeclaredMethod(wrapper, "SetAlphaMask", new[] { typeof(Material), typeof(int) });
                var maskField = wrapper == null ? null : AccessTools.DeclaredField(wrapper, "alphaMask");
                // The field must be an int-backed enum because the patch loads it by value and
                // passes it straight in as ChannelName's int channel.
                if (setter == null || maskField == null || !maskField.FieldType.IsEnum || Enum.GetUnderlyingType(maskField.FieldType) != typeof(int))
                    throw new NotSupportedException("Requires a compatible EVE alpha mask setter.");
                // Returning here still runs the finally block, so Disarm runs whether or not the
                // patch is applied.
                if (!StartupOptions.Enabled("eve-alpha-names"))
                {
                    return;
                }
                // Must precede InitializePropertyIds, which reads properties, and both must
                // precede patching, since the patched setter uses the tables at once.
                Initialize(maskField.FieldType);
                InitializePropertyIds(Shader.PropertyToID);
                new Harmony(PatchId).Patch(setter, transpiler: new HarmonyMethod(typeof(CloudAlphaNames), nameof(Rewrite)));
                Debug.Log("[QUAMEVIK EVE] Alpha mask shader names cached.");
            }
            catch (Exception e)
            {
                // Removes anything patched under PatchId, so a failed rewrite leaves the setter as
                // it was.
                new Harmony(PatchId).UnpatchAll(PatchId);
                UnavailableReason = e.Message;
                if (StartupOptions.Enabled("eve-alpha-names"))
                    Debug.LogWarning("[QUAMEVIK EVE] Alpha mask names: " + e.Message);
            }
            finally
            {
                StartupOptions.Disarm(this);
            }
        }

        internal static void Initialize(Type enumType)
        {
            maskType = enumType;
            properties = Prefixes.Select(BuildNames).ToArray();
            // Channel tables are built from the enum's text for values 0–3 plus "_", so for
            // example channel 2 with index 4 becomes that text followed by "_4".
            channels = Enumerable.Range(0, 4).Select(channel => BuildNames(Enum.ToObject(enumType, channel).ToString() + "_")).ToArray();
        }
        internal static string ChannelName(int channel, int index)
        {
            // The uint cast also sends negative channels to the fallback, which formats the enum
            // value on every call.
            return (uint)channel < (uint)channels.Length ? FindName(channels[channel], index) : Enum.ToObject(maskType, channel) + "_" + index;
        }
        internal static string PropertyName(int prefix, int index)
        {
            return FindName(properties[prefix], index);
        }
        internal static void InitializePropertyIds(Func<string, int> lookup)
        {
            getPropertyId = lookup;
            // Take(18) keeps slots 0–16 and the 999 slot and drops the bare prefix in slot 18.
            propertyIds = new[] { properties[1].Take(18).Select(lookup).ToArray(), properties[2].Take(18).Select(lookup).ToArray() };
        }
        internal static int PropertyId(int prefix, int index)
        {
            // Only valid for prefix 1 or 2; the uint cast routes negative indices to the lookup
            // below.
            if ((uint)index <= CommonLast) return propertyIds[prefix - 1][index];
            if (index == FlowIndex) return propertyIds[prefix - 1][17];
            // For example, prefix 2 with index 20 builds "useAlphaMask20" and looks it up on every
            // call.
            return getPropertyId(PropertyName(prefix, index));
        }
        private static string[] BuildNames(string prefix)
        {
            // Slots 0–16 hold prefix+index, slot 17 holds prefix+"999" and slot 18 the bare
            // prefix; "alphaMask" gives "alphaMask5" in slot 5.
            var names = new string[19];
            for (var index = 0; index <= CommonLast; index++)
                names[index] = prefix + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            names[17] = prefix + FlowIndex;
            names[18] = prefix;
            return names;
        }
        private static string FindName(string[] names, int index)
        {
            if ((uint)index <= CommonLast) return names[index];
            // Slot 18 is the bare prefix, so index 25 yields prefix + "25" and -1 yields prefix +
            // "-1".
            return index == FlowIndex ? names[17] : names[18] + index;
        }
        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source)
        {
            var code = source.Select(instruction => new CodeInstruction(instruction)).ToList();
            var toStringMethod = AccessTools.DeclaredMethod(typeof(int), nameof(ToString), Type.EmptyTypes);
            var objectToStringMethod = AccessTools.DeclaredMethod(typeof(object), nameof(ToString), Type.EmptyTypes);
            var concat2 = AccessTools.Method(typeof(string), nameof(string.Concat), new[] { typeof(string), typeof(string) });
            var concat3 = AccessTools.Method(typeof(string), nameof(string.Concat), new[] { typeof(string), typeof(string), typeof(string) });
            var propertyMethod = AccessTools.DeclaredMethod(typeof(CloudAlphaNames), nameof(PropertyName));
            var propertyIdMethod = AccessTools.DeclaredMethod(typeof(CloudAlphaNames), nameof(PropertyId));
            var channelMethod = AccessTools.DeclaredMethod(typeof(CloudAlphaNames), nameof(ChannelName));
            var setNameFloat = AccessTools.Method(typeof(Material), nameof(Material.SetFloat), new[] { typeof(string), typeof(float) });
            var setIdFloat = AccessTools.Method(typeof(Material), nameof(Material.SetFloat), new[] { typeof(int), typeof(float) });
            var setNameVector = AccessTools.Method(typeof(Material), nameof(Material.SetVector), new[] { typeof(string), typeof(Vector4) });
            var setIdVector = AccessTools.Method(typeof(Material), nameof(Material.SetVector), new[] { typeof(int), typeof(Vector4) });
            var matches = new int[Prefixes.Length];
            var channelMatches = 0;
            // Starting at 1 and stopping before Count - 2 keeps i - 1 and i + 2 in range; the
            // channel branch checks i >= 4 itself.
            for (var i = 1; i + 2 < code.Count; i++)
            {
                // Both call-site shapes share an ldstr, the address of the int index argument and
                // int.ToString.
                if (!IsIndexAddress(code[i]) || !code[i + 1].Calls(toStringMethod) || !(code[i - 1].opcode == OpCodes.Ldstr))
                    continue;
                var prefix = Array.IndexOf(Prefixes, code[i - 1].operand as string);
                if (prefix >= 0 && code[i + 2].Calls(concat2))
                {
                    // The new sequence of ldc prefix, ldarg.2, nop and call still takes two stack
                    // values and leaves one, so the code that follows sees the same stack depth.
                    Replace(code[i - 1], OpCodes.Ldc_I4, prefix);
                    Replace(code[i], OpCodes.Ldarg_2);
                    Replace(code[i + 1], OpCodes.Nop);
                    if (prefix == 1 || prefix == 2)
                    {
                        // The value load sits between Concat and the setter; prefix 1 feeds
                        // SetVector and prefix 2 SetFloat.
                        if (i + 4 >= code.Count || !code[i + 4].Calls(prefix == 1 ? setNameVector : setNameFloat))
                            throw new NotSupportedException("The EVE alpha mask material setter has changed.");
                        // PropertyId returns an int, so the setter has to switch to its int-id
                        // overload in the same pass.
                        Replace(code[i + 2], OpCodes.Call, propertyIdMethod);
                        Replace(code[i + 4], OpCodes.Callvirt, prefix == 1 ? setIdVector : setIdFloat);
                    }
                    else
                    {
                        // Prefixes 0 and 3 still pass strings, now taken from the tables.
                        Replace(code[i + 2], OpCodes.Call, propertyMethod);
                    }
                    matches[prefix]++;
                }
                else if (i >= 4 && object.Equals(code[i - 1].operand, "_") && code[i + 2].Calls(concat3) && code[i - 2].Calls(objectToStringMethod) &&
                    code[i - 3].opcode == OpCodes.Constrained && code[i - 4].opcode == OpCodes.Ldflda && code[i - 4].operand is FieldInfo && ((FieldInfo)code[i - 4].operand).FieldType == maskType && object.Equals(code[i - 3].operand, maskType))
                {
                    // The channel site takes the field's address, calls a constrained enum
                    // ToString, then concatenates "_" and the index text; loading the field by
                    // value instead passes the enum's int as the channel, and the three
                    // instructions it drops become nops.
                    Replace(code[i - 4], OpCodes.Ldfld, code[i - 4].operand);
                    for (var j = i - 3; j < i; j++) Replace(code[j], OpCodes.Nop);
                    Replace(code[i], OpCodes.Ldarg_2);
                    Replace(code[i + 1], OpCodes.Nop);
                    Replace(code[i + 2], OpCodes.Call, channelMethod);
                    channelMatches++;
                }
            }
            // Exact counts fix the setter's shape: two channel sites and 2, 1, 2, 1 sites per
            // prefix; any other count throws, and Awake then unpatches.
            if (channelMatches != 2 || !matches.SequenceEqual(new[] { 2, 1, 2, 1 }))
                throw new NotSupportedException("The EVE alpha mask name call sites have changed.");
            return code;
        }

        private static bool IsIndexAddress(CodeInstruction instruction)
        {
            // The index parameter may appear as a ParameterInfo at declared position 1 or as raw
            // argument number 2, which also counts the instance argument.
            return (instruction.opcode == OpCodes.Ldarga || instruction.opcode == OpCodes.Ldarga_S)
                ? (instruction.operand is ParameterInfo ? ((ParameterInfo)instruction.operand).Position == 1 : Convert.ToInt32(instruction.operand) == 2)
                : false;
        }
        private static void Replace(CodeInstruction code, OpCode opcode, object operand = null)
        {
            // Labelled instructions are branch targets and blocks mark try boundaries, so
            // rewriting them could break control flow, and such a site is rejected.
            if (code.labels.Count != 0 || code.blocks.Count != 0)
                throw new NotSupportedException("The EVE alpha mask name control flow has changed.");
            code.opcode = opcode;
            code.operand = operand;
        }
    }
}
