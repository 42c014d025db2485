// Stand-in for the game's ConfigNode (the stock .cfg/.sfs reader and writer: nodes, values, Load,
// Save; each list grows its backing List by listCapacitySteps as the game does) and
// KSP.Localization.Localizer (translation of #tags in a loaded branch).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

public partial class ConfigNode
{
    public string name;
    public ConfigNodeList nodes = new ConfigNodeList();
    public ValueList values = new ValueList();
    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }
    public bool HasData => nodes.Count > 0 || values.Count > 0;

    public partial class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public partial class ConfigNodeList : IEnumerable<ConfigNode>
    {
        private List<ConfigNode> nodes = new List<ConfigNode>();
        private int listCapacitySteps = 10;
        public int Count => nodes.Count;
        public ConfigNode this[int index] => nodes[index];
        public void Add(ConfigNode node)
        {
            if (nodes.Count == nodes.Capacity)
                nodes.Capacity += listCapacitySteps;
            nodes.Add(node);
        }
        public IEnumerator<ConfigNode> GetEnumerator() => nodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ValueList : IEnumerable<Value>
    {
        private List<Value> values = new List<Value>();
        private int listCapacitySteps = 10;
        public int Count => values.Count;
        public Value this[int index] => values[index];

        [StandIn.StandInShape("dup-pop:get_Capacity:2")]
        public void Add(Value value)
        {
            if (values.Count == values.Capacity)
                values.Capacity += listCapacitySteps;
            values.Add(value);
        }
        public IEnumerator<Value> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public string GetValue(string key)
    {
        foreach (Value v in values) if (v.name == key) return v.value;
        return null;
    }
    public void AddValue(string key, object value) => values.Add(new Value(key, value.ToString()));
    public ConfigNode AddNode(string key) { var node = new ConfigNode(key); nodes.Add(node); return node; }
    public ConfigNode[] GetNodes(string key)
    {
        var found = new List<ConfigNode>();
        foreach (ConfigNode node in nodes) if (node.name == key) found.Add(node);
        return found.ToArray();
    }
    public ConfigNode GetNode(string key) { ConfigNode[] found = GetNodes(key); return found.Length > 0 ? found[0] : null; }
    public bool HasNode(string key) => GetNode(key) != null;

    public static ConfigNode Load(string fileFullName) => Load(fileFullName, false);

    /// <summary>Reads a file into a node named "root"; null when it is missing or malformed.</summary>
    public static ConfigNode Load(string fileFullName, bool bypassLocalization)
    {
        if (!File.Exists(fileFullName)) return null;
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        ConfigNode current = root;
        string pending = null;
        foreach (string raw in File.ReadAllLines(fileFullName)) {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment < 0 ? raw : raw.Substring(0, comment)).Trim();
            while (line.Length > 0) {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string text = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (text.Length > 0) {
                    int split = text.IndexOf('=');
                    if (split < 0) pending = text;
                    else current.values.Add(new Value(text.Substring(0, split).Trim(), text.Substring(split + 1).Trim()));
                }
                if (brace < 0) break;
                if (line[brace] == '{') {
                    var child = new ConfigNode(pending ?? "");
                    current.nodes.Add(child);
                    open.Push(current);
                    current = child;
                    pending = null;
                } else {
                    if (open.Count == 0) return null;
                    current = open.Pop();
                }
                line = line.Substring(brace + 1).Trim();
            }
        }
        if (open.Count != 0) return null;
        if (!bypassLocalization && KSP.Localization.Localizer.Instance != null) KSP.Localization.Localizer.TranslateBranch(root);
        return root;
    }

    /// <summary>Writes the node's values and nodes (not its own name), as the game's saves are.</summary>
    public bool Save(string fileFullName)
    {
        var text = new StringBuilder();
        Write(text, 0);
        File.WriteAllText(fileFullName, text.ToString());
        return true;
    }

    private void Write(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values) text.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode node in nodes) {
            text.Append(indent).Append(node.name).Append('\n').Append(indent).Append("{\n");
            node.Write(text, depth + 1);
            text.Append(indent).Append("}\n");
        }
    }

    public override string ToString()
    {
        var text = new StringBuilder();
        Write(text, 0);
        return text.ToString();
    }
}

namespace KSP.Localization
{
    public partial class Localizer
    {
        public static Localizer Instance { get; set; }
        public Dictionary<string, string> tagValues = new Dictionary<string, string>();

        public static string Format(string tag) =>
            Instance != null && Instance.tagValues.TryGetValue(tag, out string text) ? text : tag;

        /// <summary>Replaces every #tag value of the branch with its text.</summary>
        public static void TranslateBranch(ConfigNode branch)
        {
            foreach (ConfigNode.Value v in branch.values)
                if (v.value.StartsWith("#")) v.value = Format(v.value);
            foreach (ConfigNode node in branch.nodes) TranslateBranch(node);
        }
    }
}
