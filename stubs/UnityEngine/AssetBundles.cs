// Stand-in for Unity asset bundles as the Parallax payload reaches them: a loaded bundle keeps its
// file's path and bytes (see AssetBundle.cs), plus ComputeShader and Cubemap face data.
using System.IO;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        public string path { get; private set; }
        public byte[] bytes { get; private set; }
    }

    public partial class ComputeShader : Object { }
}
