// Stand-in for the game's config loading (ConfigNode.Load of a .cfg file, and the GameDatabase
// root's UrlConfig entries) as far as 028 config-compaction walks it. The lists grow by
// listCapacitySteps as the game's do, so a loaded node keeps spare slots.
using System.Collections.Generic;
using System.IO;

public partial class ConfigNode
{
    /// <summary>Reads the `name { key = value }` text of a .cfg file into a root node.</summary>
    public static ConfigNode Load(string path)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        ConfigNode current = root;
        string pending = null;
        foreach (string raw in File.ReadAllLines(path)) {
            string line = raw;
            int comment = line.IndexOf("//");
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line == "{") { stack.Push(current); current = current.AddNode(pending ?? ""); pending = null; continue; }
            if (line == "}") { current = stack.Pop(); continue; }
            int equals = line.IndexOf('=');
            if (equals > 0) current.AddValue(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            else pending = line;
        }
        return root;
    }
}

public partial class UrlDir
{
    public List<UrlConfig> AllConfigs = new List<UrlConfig>();

    public partial class UrlConfig
    {
        public string url;
        public ConfigNode config;
        public UrlConfig(string url, ConfigNode config) { this.url = url; this.config = config; }
    }
}

public partial class GameDatabase
{
    public UrlDir root;

    /// <summary>Loads every .cfg under GameData: each top-level node becomes a UrlConfig, as the game's loader does.</summary>
    public void LoadConfigs(string gameData)
    {
        root = new UrlDir();
        foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories)) {
            string url = Path.ChangeExtension(Path.GetRelativePath(gameData, file), null).Replace('\\', '/');
            ConfigNode top = ConfigNode.Load(file);
            for (int i = 0; i < top.nodes.Count; i++)
                root.AllConfigs.Add(new UrlDir.UrlConfig(url + "/" + top.nodes[i].name, top.nodes[i]));
        }
    }
}
