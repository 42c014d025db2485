/*
 * Patches the settings handler in the loaded KerbalEngineer assembly so that its static
 * Deserialise and instance Serialise methods take XmlSerializer instances from a shared cache
 * instead of building a new one on every call. Awake runs once. It finds both methods by
 * reflection and checks their signatures, then applies a Harmony transpiler. The transpiler
 * rewrites the one XmlSerializer(Type, Type[]) constructor call in each method into a call to
 * GetSerializer. GetSerializer finds a cached entry by root type and extra-type sequence under a
 * lock, and creates and stores one on a miss. The component destroys itself after setup, whether
 * or not patching succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Serialization;
using HarmonyLib;
using UnityEngine;

namespace KerbalOverEngineering
{
    [KSPAddon(KSPAddon.Startup.EveryScene, true)]
    internal sealed class KerbalEngineerSettingsLifetime : MonoBehaviour
    {
        /// <summary>
        /// This is the exact constructor overload the transpiler searches for. If the lookup yields
        /// null, Awake stops before any patching.
        /// </summary>
        private static readonly ConstructorInfo SerializerConstructor = typeof(XmlSerializer)
            .GetConstructor(new[] { typeof(Type), typeof(Type[]) });
        /// <summary>
        /// Entries are never removed, so each distinct pair of root and extra types keeps one
        /// serializer for the life of the process.
        /// </summary>
        private static readonly List<SerializerEntry> Serializers = new List<SerializerEntry>();
        private static int cacheHits;

        private void Awake()
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(item => item.GetName().Name == "KerbalEngineer");
            // Patching is skipped when no assembly named KerbalEngineer is loaded or the "loading"
            // startup option is off.
            if (assembly == null || !Quamevik.Menu.StartupOptions.Enabled("loading"))
            {
                Destroy(this);
                return;
            }

            Type handler = assembly.GetType("KerbalEngineer.Settings.SettingHandler", false);
            if (handler == null || SerializerConstructor == null)
            {
                Destroy(this);
                return;
            }

            MethodInfo deserialize = handler.GetMethod(
                "Deserialise",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new[] { typeof(string), typeof(Type[]) },
                null);
            MethodInfo serialize = handler.GetMethod(
                "Serialise",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new[] { typeof(string) },
                null);
            // Checking the return types as well rejects a method whose name and parameters match
            // but whose shape differs.
            if (deserialize == null || deserialize.ReturnType != handler
                || serialize == null || serialize.ReturnType != typeof(void))
            {
                Debug.LogWarning("[RALNOTRA KerbalEngineer XML] Settings serialization contract unavailable.");
                Destroy(this);
                return;
            }

            var harmony = new Harmony("ralnotra.kerbalengineer.settings-serializers");
            var transpiler = new HarmonyMethod(typeof(KerbalEngineerSettingsLifetime), nameof(ReuseSerializerConstructor));
            try
            {
                harmony.Patch(deserialize, transpiler: transpiler);
                harmony.Patch(serialize, transpiler: transpiler);
                Debug.Log("[RALNOTRA KerbalEngineer XML] Settings serializer reuse installed.");
            }
            catch (Exception exception)
            {
                // This undoes a partly applied patch, for example Deserialise patched but
                // Serialise failed, so both methods stay unmodified.
                harmony.UnpatchAll(harmony.Id);
                Debug.LogWarning("[RALNOTRA KerbalEngineer XML] Settings serializer reuse unavailable: " + exception);
            }
            Destroy(this);
        }

        private static IEnumerable<CodeInstruction> ReuseSerializerConstructor(IEnumerable<CodeInstruction> instructions)
        {
            var stream = instructions.ToList();
            // Single throws if the method has zero or several matching newobj instructions, which
            // makes the patch fail and sends control to Awake's catch.
            CodeInstruction constructor = stream.Single(instruction =>
                instruction.opcode == OpCodes.Newobj && SerializerConstructor.Equals(instruction.operand));
            // The swap keeps the stack balanced because GetSerializer is static, takes the same
            // (Type, Type[]) arguments the constructor consumed, and pushes an XmlSerializer.
            constructor.opcode = OpCodes.Call;
            constructor.operand = AccessTools.Method(
                typeof(KerbalEngineerSettingsLifetime), nameof(GetSerializer));
            return stream;
        }

        internal static XmlSerializer GetSerializer(Type root, Type[] extraTypes)
        {
            // The lock makes lookup and insertion one step, so concurrent callers cannot both add
            // an entry for the same key or change the list while it is being enumerated.
            lock (Serializers)
            {
                foreach (SerializerEntry candidate in Serializers)
                {
                    if (candidate.Matches(root, extraTypes))
                    {
                        ++cacheHits;
                        return candidate.Serializer;
                    }
                }
                var created = new SerializerEntry(root, extraTypes);
                Serializers.Add(created);
                return created.Serializer;
            }
        }

        private sealed class SerializerEntry
        {
            internal readonly Type Root;
            internal readonly Type[] ExtraTypes;
            internal readonly XmlSerializer Serializer;

            internal SerializerEntry(Type root, Type[] extraTypes)
            {
                Root = root;
                // Cloning keeps a later change to the caller's array from altering the key this
                // entry matches on.
                ExtraTypes = extraTypes == null ? null : (Type[])extraTypes.Clone();
                Serializer = new XmlSerializer(Root, ExtraTypes);
            }

            internal bool Matches(Type root, Type[] extraTypes)
            {
                if (Root != root)
                {
                    return false;
                }
                // A null array matches only null, and an empty array matches only empty. Order
                // counts: an entry built with {A, B} does not match {B, A}, but it matches a fresh
                // array {A, B}.
                return ExtraTypes == null
                    ? extraTypes == null
                    : extraTypes != null && ExtraTypes.SequenceEqual(extraTypes);
            }
        }
    }
}
