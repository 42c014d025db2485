// Stand-in for EVE's GenericEVEManager<T>: the add-on of one kind of configured object, which at the
// main menu reads the OBJECT nodes of its config (configName) from the GameDatabase into the list of
// configured objects, and updates them at each scene load.
using System.Collections.Generic;
using UnityEngine;

namespace EVEManager
{
    public abstract partial class GenericEVEManager<T> : MonoBehaviour
    {
        protected static List<T> ObjectList = new List<T>();
        public static List<T> GetObjectList() => ObjectList;
        protected abstract string configName { get; }
        protected abstract void ApplyConfigNode(ConfigNode node);
        protected abstract void OnSceneLoaded(GameScenes scene);

        void Awake()
        {
            DontDestroyOnLoad(this);
            foreach (UrlDir.UrlConfig config in GameDatabase.Instance.root.AllConfigs)
                if (config.config.name == configName)
                    foreach (ConfigNode node in config.config.GetNodes("OBJECT")) ApplyConfigNode(node);
            GameEvents.onLevelWasLoaded.Add(OnSceneLoaded);
        }
    }
}
