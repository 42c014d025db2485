// Stand-in for UnityEngine.SceneManagement: the host stand-in raises sceneUnloaded and
// sceneLoaded at each game scene change.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public int handle { get; internal set; }
        public bool isLoaded => true;
        public bool IsValid() => name != null;
    }

    public static partial class SceneManager
    {
        private static int handles = 1;
        private static Scene active = new Scene { name = "Loading", buildIndex = 0, handle = handles++ };
        /// <summary>The scene of objects marked DontDestroyOnLoad.</summary>
        public static Scene DontDestroyOnLoadScene { get; } = new Scene { name = "DontDestroyOnLoad", buildIndex = -1, handle = -handles };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;

        /// <summary>Called by the host stand-in: unloads the active scene (its objects are destroyed
        /// before sceneUnloaded is raised, as in Unity) and loads the next.</summary>
        public static void Switch(string name, int buildIndex)
        {
            Scene previous = active;
            Player.UnloadScene();
            Raise(sceneUnloaded, previous);
            active = new Scene { name = name, buildIndex = buildIndex, handle = handles++ };
            if (sceneLoaded != null)
                foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
                    try { handler(active, LoadSceneMode.Single); } catch (Exception error) { Debug.LogException(error); }
            if (activeSceneChanged != null)
                foreach (Action<Scene, Scene> handler in activeSceneChanged.GetInvocationList())
                    try { handler(previous, active); } catch (Exception error) { Debug.LogException(error); }
        }

        private static void Raise(Action<Scene> handlers, Scene scene)
        {
            if (handlers == null) return;
            foreach (Action<Scene> handler in handlers.GetInvocationList())
                try { handler(scene); } catch (Exception error) { Debug.LogException(error); }
        }
    }
}
