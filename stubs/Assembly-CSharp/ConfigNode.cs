// Stand-in for the game's ConfigNode: named values and child nodes, each list growing its
// backing List by listCapacitySteps as the game does.
using System.Collections.Generic;

public partial class ConfigNode
{
    public string name = "";
    public string id = "";
    public string comment;
    private ValueList _values = new ValueList();
    private ConfigNodeList _nodes = new ConfigNodeList();
    public ValueList values => _values;
    public ConfigNodeList nodes => _nodes;
    public int CountValues => _values.Count;
    public int CountNodes => _nodes.Count;

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name; }

    public partial class Value
    {
        public string name, value, comment;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public partial class ValueList
    {
        private List<Value> values = new List<Value>();
        public int listCapacitySteps = 10;
        public int Count => values.Count;
        public Value this[int index] => values[index];

        [StandIn.StandInShape("dup-pop-last:get_Capacity")]
        public void Add(Value v)
        {
            if (values.Count == values.Capacity)
                values.Capacity += listCapacitySteps;
            values.Add(v);
        }
        public void Remove(Value v) => values.Remove(v);
        public void Clear() => values.Clear();
        public IEnumerator<Value> GetEnumerator() => values.GetEnumerator();
        internal int Capacity => values.Capacity;
    }

    public partial class ConfigNodeList
    {
        private List<ConfigNode> nodes = new List<ConfigNode>();
        private int listCapacitySteps = 10;
        public int Count => nodes.Count;
        public ConfigNode this[int index] => nodes[index];
        public void Add(ConfigNode n)
        {
            if (nodes.Count == nodes.Capacity)
                nodes.Capacity += listCapacitySteps;
            nodes.Add(n);
        }
        public void Clear() => nodes.Clear();
        public IEnumerator<ConfigNode> GetEnumerator() => nodes.GetEnumerator();
    }

    public void AddValue(string name, string value) => _values.Add(new Value(name, value));
    public void AddValue(string name, object value) => _values.Add(new Value(name, value?.ToString()));
    public ConfigNode AddNode(string name) { var node = new ConfigNode(name); _nodes.Add(node); return node; }
    public ConfigNode AddNode(ConfigNode node) { _nodes.Add(node); return node; }
    public string GetValue(string name)
    {
        foreach (Value v in _values) if (v.name == name) return v.value;
        return null;
    }
    public bool HasValue(string name) => GetValue(name) != null;
    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode n in _nodes) if (n.name == name) return n;
        return null;
    }
    public ConfigNode[] GetNodes(string name)
    {
        var found = new List<ConfigNode>();
        foreach (ConfigNode n in _nodes) if (n.name == name) found.Add(n);
        return found.ToArray();
    }
    public ConfigNode[] GetNodes()
    {
        var found = new List<ConfigNode>();
        foreach (ConfigNode n in _nodes) found.Add(n);
        return found.ToArray();
    }
}
