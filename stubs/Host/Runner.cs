// The host stand-in: does what the game's start does for plug-ins. It loads every DLL under
// GameData (0Harmony first, references resolved between them), creates the [KSPAddon] classes of
// each startup scene (public or not, `once` honoured, EveryScene each time), and drives frames,
// scene changes, GameEvents and the quit sequence through the UnityEngine stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Runner
    {
        private static readonly List<Assembly> plugins = new List<Assembly>();
        private static readonly List<(Type type, KSPAddon addon)> addons = new List<(Type, KSPAddon)>();
        private static readonly HashSet<(Type, KSPAddon.Startup)> created = new HashSet<(Type, KSPAddon.Startup)>();
        public static string Root { get; private set; }
        public static IReadOnlyList<Assembly> Plugins => plugins;
        public static ApplicationLauncher Launcher { get; private set; }
        /// <summary>Frames run after each scene load.</summary>
        public static int FramesPerScene { get; set; } = 30;

        /// <summary>Loads the game folder's plug-ins and enters the loading scene (Instantly add-ons).</summary>
        public static void Boot(string root)
        {
            Root = Path.GetFullPath(root);
            KSPUtil.ApplicationRootPath = Root.TrimEnd('/') + "/";
            Application.dataPath = Path.Combine(Root, "KSP_Data");
            Application.persistentDataPath = Root;
            Player.OpenLog(Path.Combine(Root, "KSP.log"));
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            string gameData = Path.Combine(Root, "GameData");
            LayOutExpansions(Path.Combine(gameData, "SquadExpansion"));
            // The player binary beside the game's data folder (a stand-in file, not Unity's).
            string player = Path.Combine(Root, "UnityPlayer.dll");
            if (!File.Exists(player)) File.WriteAllText(player, "UnityPlayer stand-in\n");
            var files = Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories)
                .OrderBy(f => Path.GetFileName(f) == "0Harmony.dll" ? 0 : 1)
                .ThenBy(f => f.Substring(gameData.Length), StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string file in files) {
                try {
                    Assembly assembly = Assembly.LoadFrom(file);
                    plugins.Add(assembly);
                    AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(assembly, file));
                    Debug.Log("[AddonLoader] Loaded assembly " + assembly.GetName().Name + " from " + file.Substring(Root.Length));
                } catch (Exception error) {
                    Debug.LogError("[AddonLoader] Failed to load " + file + ": " + error.Message);
                }
            }
            foreach (Assembly assembly in plugins) {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException error) {
                    types = error.Types.Where(t => t != null).ToArray();
                    Debug.LogWarning("[AddonLoader] " + assembly.GetName().Name + ": " + error.LoaderExceptions.FirstOrDefault()?.Message);
                }
                foreach (Type type in types) {
                    if (!type.IsSubclassOf(typeof(MonoBehaviour)) || type.IsAbstract) continue;
                    KSPAddon addon;
                    try { addon = type.GetCustomAttribute<KSPAddon>(true); } catch (Exception) { continue; }
                    if (addon != null) addons.Add((type, addon));
                }
            }
            var logic = new GameObject("HighLogic");
            logic.AddComponent<HighLogic>();
            UnityEngine.Object.DontDestroyOnLoad(logic);
            var database = new GameObject("GameDatabase");
            database.AddComponent<GameDatabase>().root = UrlDir.CreateRoot(gameData);
            UnityEngine.Object.DontDestroyOnLoad(database);
            // The home body's terrain sphere and the music player live across scenes.
            foreach (Type kept in new[] { typeof(PQS), typeof(MusicLogic) })
                UnityEngine.Object.DontDestroyOnLoad(new GameObject(kept.Name, kept));
            HighLogic.LoadedScene = GameScenes.LOADING;
            StockWorld.Build(Root);
            Create(KSPAddon.Startup.Instantly);
            Create(KSPAddon.Startup.EveryScene);
            Frames(FramesPerScene);
            // The game's own loaders run once the add-ons have started.
            var expansions = new GameObject("ExpansionsLoader");
            expansions.AddComponent<Expansions.ExpansionsLoader>();
            UnityEngine.Object.DontDestroyOnLoad(expansions);
            Frames(FramesPerScene);
            Loading.Run(gameData);
            GameEvents.OnGameDatabaseLoaded.Fire();
            Frames(FramesPerScene);
        }

        /// <summary>The DLC bundles of the game install (stand-in content), written once.</summary>
        private static void LayOutExpansions(string root)
        {
            var bundles = new[] {
                ("MakingHistory", "makinghistory_assets", new[] { "assets/expansions/missions/parts/engine.prefab", "assets/expansions/missions/parts/tank.prefab" }, new string[0]),
                ("MakingHistory", "makinghistory_scene", new string[0], new[] { "assets/expansions/missions/scenes/missionbuilder.unity" }),
                ("Serenity", "serenity_assets", new[] { "assets/expansions/serenity/parts/robotics/hinge.prefab", "assets/expansions/serenity/parts/robotics/rotor.prefab" }, new string[0]),
            };
            foreach (var (expansion, name, assets, scenes) in bundles) {
                string file = Path.Combine(root, expansion, "AssetBundles", name);
                if (!File.Exists(file)) AssetBundle.WriteFile(file, name, assets, scenes, "lzma");
            }
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            string file = Directory.GetFiles(Path.Combine(Root, "GameData"), name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return file == null ? null : Assembly.LoadFrom(file);
        }

        private static KSPAddon.Startup? StartupOf(GameScenes scene)
        {
            switch (scene) {
            case GameScenes.MAINMENU: return KSPAddon.Startup.MainMenu;
            case GameScenes.SPACECENTER: return KSPAddon.Startup.SpaceCentre;
            case GameScenes.FLIGHT: return KSPAddon.Startup.Flight;
            case GameScenes.TRACKSTATION: return KSPAddon.Startup.TrackingStation;
            case GameScenes.EDITOR: return KSPAddon.Startup.EditorAny;
            default: return null;
            }
        }

        private static void Create(KSPAddon.Startup startup)
        {
            foreach (var (type, addon) in addons) {
                if (addon.startup != startup) continue;
                if (addon.once && !created.Add((type, startup))) continue;
                try {
                    Debug.Log("[AddonLoader] Instantiating addon '" + type.Name + "' from assembly '" + type.Assembly.GetName().Name + "'");
                    new GameObject(type.Name).AddComponent(type);
                } catch (Exception error) {
                    Debug.LogException(error);
                }
            }
        }

        /// <summary>Runs frames of about a millisecond each, so that work on other threads moves on.</summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) {
                Player.Frame();
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>Loads a game scene as HighLogic.LoadScene does, then runs its frames.</summary>
        public static void LoadScene(GameScenes scene)
        {
            Debug.Log("[HighLogic] Loading scene " + scene);
            GameEvents.onGameSceneLoadRequested.Fire(scene);
            Launcher?.Unready();
            Frames(1);
            HighLogic.LoadedScene = scene;
            SceneManager.Switch(scene.ToString(), (int)scene);
            // The game's toolbar comes up with the first main menu and stays.
            if (Launcher == null && scene == GameScenes.MAINMENU) {
                var toolbar = new GameObject("ApplicationLauncher");
                Launcher = toolbar.AddComponent<ApplicationLauncher>();
                UnityEngine.Object.DontDestroyOnLoad(toolbar);
            }
            KSPAddon.Startup? startup = StartupOf(scene);
            if (startup.HasValue) Create(startup.Value);
            Create(KSPAddon.Startup.EveryScene);
            GameEvents.onLevelWasLoaded.Fire(scene);
            Frames(2);
            GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
            Launcher?.MakeReady();
            if (scene == GameScenes.FLIGHT) {
                SceneReady?.Invoke(scene);
                GameEvents.onFlightReady.Fire();
            } else SceneReady?.Invoke(scene);
            Frames(FramesPerScene);
        }

        /// <summary>Raised once a scene's objects exist, before onFlightReady (flight builds its vessel here).</summary>
        public static event Action<GameScenes> SceneReady;

        public static void Quit()
        {
            Debug.Log("[Host] Quitting");
            Player.Quit();
        }

        /// <summary>Clicks the first control drawn with this text, then runs two frames.</summary>
        public static bool Click(string text)
        {
            GUI.Control control = GUI.Drawn.FirstOrDefault(c => c.Text == text && c.Kind != "Window");
            if (control == null) return false;
            GUI.Click(control.Rect.center);
            Frames(2);
            return true;
        }

        /// <summary>Writes what OnGUI drew in the last frame to the log.</summary>
        public static void DumpGui()
        {
            foreach (GUI.Control control in GUI.Drawn.Where(c => !string.IsNullOrEmpty(c.Text) && c.Kind != "Texture"))
                Debug.Log("[Host GUI] " + control.Kind + (control.Kind == "Toggle" ? (control.Value ? " [x] " : " [ ] ") : " ") +
                    control.Text + (control.Enabled ? "" : " (disabled)"));
        }
    }
}
