/*
 * Walks the config node trees held by the game database and shrinks the capacity of the private
 * lists behind each node's values and child nodes down to their counts. Reflection reads each
 * list's private backing field. A depth-first stack with a visited set gathers every reachable
 * list once. Trim then reports the slots freed, the lists changed and the lists left empty, and
 * Install writes these with the node count and elapsed time as one tab-separated header and row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

public static class ConfigStorageCompactionFeature {
    const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;

    public static string Install(string output) {
        var database = GameDatabase.Instance;
        if (database == null || database.root == null)
            return "GameDatabase has not loaded";
        var valueList = typeof(ConfigNode.ValueList).GetField("values", Instance);
        var nodeList = typeof(ConfigNode.ConfigNodeList).GetField("nodes", Instance);
        // Both backing fields must exist with exactly these list types, because the casts in the
        // walk below assume them.
        if (valueList == null || valueList.FieldType != typeof(List<ConfigNode.Value>)
                || nodeList == null || nodeList.FieldType != typeof(List<ConfigNode>))
            return "Unsupported stock config list fields";
        var stack = new Stack<ConfigNode>();
        var visitedNodes = new HashSet<ConfigNode>();
        var values = new HashSet<List<ConfigNode.Value>>();
        var nodes = new HashSet<List<ConfigNode>>();
        var timer = Stopwatch.StartNew();
        foreach (var config in database.root.AllConfigs) {
            if (config == null || config.config == null)
                continue;
            stack.Push(config.config);
            while (stack.Count > 0) {
                var node = stack.Pop();
                // The visited set keeps a node reached through two parents, or through a cycle,
                // from being walked twice.
                if (node == null || !visitedNodes.Add(node))
                    continue;
                var nodeValues = (List<ConfigNode.Value>)valueList.GetValue(node.values);
                var childNodes = (List<ConfigNode>)nodeList.GetValue(node.nodes);
                // Value lists are collected only when listCapacitySteps is positive, while child
                // lists are always collected.
                if (nodeValues != null && node.values.listCapacitySteps > 0)
                    values.Add(nodeValues);
                if (childNodes != null) {
                    nodes.Add(childNodes);
                    // Pushing children in reverse makes them pop in their original order: children
                    // A, B, C pop A first.
                    for (var i = childNodes.Count - 1; i >= 0; i--)
                        stack.Push(childNodes[i]);
                }
            }
        }
        var valueEffect = Trim(values);
        var childEffect = Trim(nodes);
        // The byte figure counts each slot as one reference of IntPtr.Size, so 10 slots on a
        // 64-bit process give 80.
        File.WriteAllText(output, string.Format(CultureInfo.InvariantCulture,
            "nodes\tvalue_lists_trimmed\tnode_lists_trimmed\tslots_removed\tarray_payload_bytes\tarrays_released\tsetup_ms\n{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6:F3}\n",
            visitedNodes.Count, valueEffect.Lists, childEffect.Lists, valueEffect.Slots + childEffect.Slots,
            (valueEffect.Slots + childEffect.Slots) * IntPtr.Size, valueEffect.Empty + childEffect.Empty,
            timer.Elapsed.TotalMilliseconds));
        return valueEffect.Lists + childEffect.Lists == 0 ? "No safely trimmable lists" : "Installed";
    }

    internal static Effect Trim<T>(IEnumerable<List<T>> entries) {
        var effect = new Effect();
        foreach (var entry in entries) {
            var count = entry.Count;
            // For example, Capacity 16 and Count 5 give 11 removed, and the list then reallocates
            // to 5 slots. Lists with no slack are skipped and not counted.
            var removed = entry.Capacity - count;
            if (removed == 0)
                continue;
            entry.Capacity = count;
            effect.Slots += removed;
            effect.Lists++;
            if (count == 0)
                effect.Empty++;
        }
        return effect;
    }

    internal struct Effect {
        internal long Slots;
        internal int Lists;
        internal int Empty;
    }
}
