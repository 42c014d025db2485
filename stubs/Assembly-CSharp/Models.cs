// Stand-in for the game's model loading: the GameDatabase loads every .mu file under GameData as a
// model prefab named by its GameData url, as the game's loader does. A stand-in .mu file is plain
// text, one mesh vertex a line (`x y z`).
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class GameDatabase
{
    public void LoadModels(string gameData)
    {
        foreach (string file in Directory.GetFiles(gameData, "*.mu", SearchOption.AllDirectories)) {
            string url = Path.ChangeExtension(Path.GetRelativePath(gameData, file), null).Replace('\\', '/');
            var mesh = new Mesh { name = url, vertices = File.ReadAllLines(file).Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(v => new Vector3(v[0], v[1], v[2])).ToArray() };
            mesh.RecalculateBounds();
            var prefab = new GameObject(url);
            prefab.MarkAsset();
            prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
            databaseModel.Add(prefab);
        }
    }
}
