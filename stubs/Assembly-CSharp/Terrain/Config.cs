// Stand-in for the game's config database (the GameDatabase root's UrlConfig entries, one per
// top-level node of each GameData .cfg) as far as 028 config-compaction walks it. The node lists
// grow by listCapacitySteps as the game's do, so a loaded node keeps spare slots.
using System.Collections.Generic;
using System.IO;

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
    /// <summary>Loads every .cfg under GameData: each top-level node becomes a UrlConfig, as the game's loader does.</summary>
    public void LoadConfigs(string gameData)
    {
        if (root == null) root = new UrlDir();
        foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories)) {
            string url = Path.ChangeExtension(Path.GetRelativePath(gameData, file), null).Replace('\\', '/');
            ConfigNode top = ConfigNode.Load(file);
            for (int i = 0; i < top.nodes.Count; i++)
                root.AllConfigs.Add(new UrlDir.UrlConfig(url + "/" + top.nodes[i].name, top.nodes[i]));
        }
    }
}
