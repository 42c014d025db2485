// Stand-in for Unity asset bundles as the Parallax payload reaches them: LoadFromFileAsync opens
// the file and reads its bytes (the request completes at once), plus ComputeShader and Cubemap
// face data.
using System.IO;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        public string path { get; private set; }
        public byte[] bytes { get; private set; }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) =>
            new AssetBundleCreateRequest { assetBundle = new AssetBundle { path = path, name = Path.GetFileName(path), bytes = File.ReadAllBytes(path) } };
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public partial class ComputeShader : Object { }
}
