// Stand-in for game members that the stock-mod add-ons reach in types other areas declare (flight
// registry, vessel, config reader, GameData URL tree and texture lookups): only the members these
// add-ons reach. FlightGlobals.currentMainBody is a field, as the gravity readout loads it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class FlightGlobals
{
    public static CelestialBody currentMainBody;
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
