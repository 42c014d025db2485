// Stand-in for the game's ConfigNode (named nodes holding values and child nodes), with the members
// the cloud add-ons and their EVE stand-in use.
using System.Collections.Generic;

public partial class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public void AddValue(string name, object value) => values.Add(new KeyValuePair<string, string>(name, value.ToString()));
    public string GetValue(string name) => values.Find(v => v.Key == name).Value;
    public ConfigNode AddNode(string name) { var node = new ConfigNode(name); nodes.Add(node); return node; }
    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);
    public bool HasNode(string name) => nodes.Exists(n => n.name == name);
}
