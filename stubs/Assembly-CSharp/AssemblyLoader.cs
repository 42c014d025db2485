// Stand-in for the game's AssemblyLoader: the plug-in assemblies loaded from GameData (the host
// stand-in adds each one it loads).
using System.Collections.Generic;
using System.Reflection;

public static partial class AssemblyLoader
{
    public partial class LoadedAssembly
    {
        public Assembly assembly;
        public string path;
        public string name;
        public LoadedAssembly(Assembly assembly, string path) { this.assembly = assembly; this.path = path; name = assembly.GetName().Name; }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}
