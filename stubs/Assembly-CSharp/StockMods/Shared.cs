// Stand-in for game types that the stock-mod add-ons share with other areas (flight registry and
// bodies, the config reader, the GameData URL tree and texture lookups): only the members these
// add-ons reach. FlightGlobals.currentMainBody is a field, as the gravity readout loads it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch;
    public static CelestialBody currentMainBody;
    public Vessel activeVessel;
    public static Vessel ActiveVessel => fetch != null ? fetch.activeVessel : null;
    private void Awake() { fetch = this; }
}

public partial class CelestialBody : MonoBehaviour
{
    public double Radius = 600000d;
    public double gravParameter = 3.5316e12;
}

public partial class Vessel
{
    public CelestialBody mainBody;
}

public partial struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
}

public partial class ModuleColorChanger : PartModule
{
    public float animState;
}

public partial class ConfigNode
{
    public string[] GetValues(string key)
    {
        var found = new List<string>();
        foreach (Value v in values) if (v.name == key) found.Add(v.value);
        return found.ToArray();
    }

    /// <summary>Reads a .cfg file (`NAME { key = value }`) into a node named "root"; null when malformed.</summary>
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
                int split = text.IndexOf('=');
                if (split > 0) current.AddValue(text.Substring(0, split).Trim(), text.Substring(split + 1).Trim());
                else if (text.Length > 0) pending = text;
                if (brace < 0) break;
                if (line[brace] == '{') {
                    open.Push(current);
                    current = current.AddNode(pending ?? "");
                    pending = null;
                } else {
                    if (open.Count == 0) return null;
                    current = open.Pop();
                }
                line = line.Substring(brace + 1).Trim();
            }
        }
        return open.Count == 0 ? root : null;
    }
}

public partial class UrlDir
{
    public string name = "";
    public string url = "";
    public List<UrlDir> children = new List<UrlDir>();
    private readonly List<UrlFile> _files = new List<UrlFile>();
    public List<UrlFile> files => _files;

    /// <summary>The GameData tree as the game lays it out: URLs relative to GameData, files without extension.</summary>
    public static UrlDir CreateRoot(string gameData) => Create(null, gameData);

    private static UrlDir Create(UrlDir parent, string path)
    {
        var dir = new UrlDir();
        if (parent != null) {
            dir.name = Path.GetFileName(path);
            dir.url = parent.url.Length == 0 ? dir.name : parent.url + "/" + dir.name;
        }
        foreach (string file in Directory.GetFiles(path).OrderBy(f => f, StringComparer.Ordinal)) {
            string name = Path.GetFileNameWithoutExtension(file);
            dir._files.Add(new UrlFile {
                name = name, fullPath = Path.GetFullPath(file),
                fileExtension = Path.GetExtension(file).TrimStart('.'),
                url = dir.url.Length == 0 ? name : dir.url + "/" + name,
            });
        }
        foreach (string child in Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal))
            dir.children.Add(Create(dir, child));
        return dir;
    }
}

public partial class GameDatabase
{
    public UrlDir root;

    public UrlDir.UrlFile GetTextureFile(string url) => GetTextureInfo(url)?.file;

    public Texture2D GetTextureIn(string url, string textureName, bool asNormalMap) =>
        GetTexture(Beside(url, textureName), asNormalMap);

    public TextureInfo GetTextureInfoIn(string url, string textureName) => GetTextureInfo(Beside(url, textureName));

    private static string Beside(string url, string name)
    {
        int slash = url.LastIndexOf('/');
        return slash < 0 ? name : url.Substring(0, slash + 1) + name;
    }
}
