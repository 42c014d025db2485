/*
 * At main menu startup, when the "save-load" option is on, this installs a Harmony prefix on
 * ConfigNode.Load(string, bool). For .sfs files, the prefix reads the file with its own line
 * parser, SaveText.TryRead, and returns the parsed tree. The stock loader runs instead whenever
 * the parser rejects the text or opening and reading the file fails. Two static counters record
 * files served versus handed back, and they are logged when the application quits.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using HarmonyLib;
using KSP.Localization;
using Quamevik.Menu;
using UnityEngine;

namespace StockOverEngineering
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class SaveLoad : MonoBehaviour
    {
        private const string Owner = "StockOverEngineering.SaveLoad";
        /// <summary>
        /// Counts loads answered by the parser; delegated counts loads handed back to the stock
        /// method.
        /// </summary>
        private static int streamed;
        private static int delegated;

        private void Awake()
        {
            if (StartupOptions.Enabled("save-load"))
            {
                var harmony = new Harmony(Owner);
                try
                {
                    // Patching goes ahead only when the assembly holding ConfigNode has exactly
                    // this module ID; any other build throws here and lands in the catch below.
                    if (typeof(ConfigNode).Module.ModuleVersionId != new Guid("4b449f28-41f8-4227-adfa-ad3149c8fdba"))
                        throw new NotSupportedException("The stock reader has not been checked on this game build.");

                    var nativeLoad = AccessTools.DeclaredMethod(typeof(ConfigNode), "Load", new[] { typeof(string), typeof(bool) });
                    // Priority.First places this prefix ahead of other prefixes on the same
                    // method; when it returns false, Harmony skips the stock Load and uses
                    // __result.
                    harmony.Patch(nativeLoad, new HarmonyMethod(typeof(SaveLoad), nameof(TryLoad)) { priority = Priority.First });
                    Application.quitting += new Action(Report);
                    Debug.Log("[QUAMEVIK Save & Load] Installed.");
                }
                catch (Exception caught)
                {
                    // Removes whatever this Harmony ID patched, so a failed install leaves no
                    // partial patch.
                    harmony.UnpatchAll(Owner);
                    Debug.LogWarning("[QUAMEVIK Save & Load] " + caught.Message);
                }
            }

            // The component removes itself after setup; the patch and the quit handler are static
            // and stay in place.
            Destroy(this);
        }

        /// <summary>
        /// __0 is the path and __1 the bool argument; returning true lets the stock Load run, and
        /// only names ending in ".sfs", in any case, are handled here.
        /// </summary>
        private static bool TryLoad(string __0, bool __1, ref ConfigNode __result)
        {
            if (__0 == null || !__0.EndsWith(".sfs", StringComparison.OrdinalIgnoreCase))
                return true;
            ConfigNode node;
            try
            {
                // Detects a byte order mark and otherwise decodes UTF-8, reading through a 16 KiB
                // buffer.
                using (var reader = new StreamReader(__0, Encoding.UTF8, true, 16 * 1024))
                    if (!SaveText.TryRead(reader, out node))
                    {
                        delegated++;
                        return true;
                    }
            }
            catch (IOException)
            {
                // Only these three exception types fall back to the stock loader; any other
                // exception propagates out of the prefix.
                delegated++;
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                delegated++;
                return true;
            }
            catch (ArgumentException)
            {
                delegated++;
                return true;
            }

            // Translation runs only when __1 is false and a Localizer instance already exists.
            if (!__1 && Localizer.Instance != null)
                Localizer.TranslateBranch(node);
            __result = node;
            streamed++;
            return false;
        }

        private static void Report()
        {
            Debug.Log("[QUAMEVIK Save & Load] streamed=" + streamed + " fallback=" + delegated);
        }
    }

    internal static class SaveText
    {
        /// <summary>
        /// Each line holds one item: a bare name, a lone "{" opening a node with that name, a lone
        /// "}" closing it, or name=value. The parse fails on a "{" with no name before it, a name
        /// not followed by "{", braces mixed with other text, unbalanced braces, nesting beyond
        /// 128, or input with no data.
        /// </summary>
        internal static bool TryRead(TextReader reader, out ConfigNode result)
        {
            result = null;
            var root = new ConfigNode("root");
            var open = new Stack<ConfigNode>();
            var names = new Dictionary<int, string>();
            var current = root;
            string pending = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // The first "//" ends the line even inside a value, so "url = a//b" stores "a".
                int comment = line.IndexOf("//", StringComparison.Ordinal);
                int end = comment < 0 ? line.Length : comment, start = 0;
                Trim(line, ref start, ref end);
                int length = end - start;
                if (length == 0) continue;
                if (length == 1 && line[start] == '{')
                {
                    if (pending == null || open.Count == 128) return false;
                    var child = new ConfigNode(pending);
                    current.nodes.Add(child);
                    open.Push(current);
                    current = child;
                    pending = null;
                }
                else
                {
                    // Blank and comment-only lines were skipped above, so a name may be separated
                    // from its "{" by those lines only.
                    if (pending != null) return false;
                    if (length == 1 && line[start] == '}')
                    {
                        if (open.Count == 0) return false;
                        current = open.Pop();
                    }
                    else if (line.IndexOf("{", start, length, StringComparison.Ordinal) >= 0 ||
                             line.IndexOf("}", start, length, StringComparison.Ordinal) >= 0)
                        return false;
                    else
                    {
                        // Splitting at the first '=' keeps later ones in the value: "a = b = c"
                        // gives name "a" and value "b = c".
                        int split = line.IndexOf('=', start, length);
                        if (split < 0)
                            pending = ShareName(names, line, start, length);
                        else
                        {
                            int valueStart = split + 1;
                            Trim(line, ref start, ref split);
                            Trim(line, ref valueStart, ref end);
                            string name = ShareName(names, line, start, split - start);
                            current.values.Add(new ConfigNode.Value(name, line.Substring(valueStart, end - valueStart)));
                        }
                    }
                }
            }
            if (pending != null || open.Count != 0 || !root.HasData) return false;
            result = root;
            return true;
        }

        private static void Trim(string text, ref int start, ref int end)
        {
            while (start < end && char.IsWhiteSpace(text[start])) start++;
            while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        }

        /// <summary>
        /// Reuses one string per name through a hash cache; "ab" hashes as 2*31+97=159, then
        /// 159*31+98=5027. When two different names collide, the second is compared first and
        /// returned as a fresh substring.
        /// </summary>
        private static string ShareName(Dictionary<int, string> names, string text, int start, int length)
        {
            if (length == 0) return string.Empty;
            int hash = length;
            for (int i = start; i < start + length; i++) hash = hash * 31 + text[i];
            string value;
            if (names.TryGetValue(hash, out value))
                return value.Length == length && string.CompareOrdinal(text, start, value, 0, length) == 0
                    ? value : text.Substring(start, length);
            value = text.Substring(start, length);
            // The cap of 1024 bounds the cache; names beyond it are still returned, just not
            // shared.
            if (names.Count < 1024) names.Add(hash, value);
            return value;
        }
    }
}
