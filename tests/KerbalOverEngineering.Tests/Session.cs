// One game session per test process: the host stand-in boots out/KSP once and the tests share it
// (the game keeps static state). Every log line is kept for the tests to read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    public static class Session
    {
        private static readonly object gate = new object();
        private static bool booted;
        public static readonly List<string> Log = new List<string>();

        /// <summary>Plug-in and mod types named by tests resolve to the files in GameData, as in the game.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ResolveFromGameData()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                string name = new System.Reflection.AssemblyName(args.Name).Name;
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                if (loaded != null) return loaded;
                string file = Directory.GetFiles(Path.Combine(GameRoot, "GameData"), name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                return file == null ? null : System.Reflection.Assembly.LoadFrom(file);
            };
        }

        public static string RepoRoot {
            get {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Directory.Build.props"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }
        public static string GameRoot => Path.Combine(RepoRoot, "out", "KSP");
        public static string PluginData => Path.Combine(GameRoot, "GameData", "KerbalOverEngineering", "PluginData");

        /// <summary>Boots the game once and enters the main menu (Bootstrap loads modules.tsv there).</summary>
        public static void Start()
        {
            lock (gate) {
                if (booted) return;
                booted = true;
                Application.logMessageReceived += (message, trace, type) => { lock (Log) Log.Add(message); };
                Host.Runner.Boot(GameRoot);
                Host.Runner.LoadScene(GameScenes.MAINMENU);
            }
        }

        public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>A type of an assembly the game loaded (the plug-in, a payload or a mod).</summary>
        public static Type Loaded(string assembly, string type) =>
            AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == assembly).GetType(type, true);

        /// <summary>Calls a static method by name and throws what it threw.</summary>
        public static object Call(Type type, string method, params object[] args)
        {
            try { return type.GetMethod(method, Any).Invoke(null, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        public static bool Logged(string text) { lock (Log) return Log.Any(line => line.Contains(text)); }
        public static string[] Lines(string text) { lock (Log) return Log.Where(line => line.Contains(text)).ToArray(); }

        /// <summary>A fresh copy of the built game folder, for a second session that changes files; removed when the tests end.</summary>
        public static string CopyGame()
        {
            string folder = Path.Combine(Path.GetTempPath(), "koe-" + Guid.NewGuid().ToString("N"));
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => { if (Directory.Exists(folder)) Directory.Delete(folder, true); };
            string copy = Path.Combine(folder, "KSP");
            foreach (string file in Directory.GetFiles(GameRoot, "*", SearchOption.AllDirectories)) {
                string target = Path.Combine(copy, Path.GetRelativePath(GameRoot, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            File.Delete(Path.Combine(copy, "GameData", "KerbalOverEngineering", "PluginData", "options.cfg"));
            return copy;
        }

        /// <summary>Starts the host as its own process (a second game session) and returns its log.</summary>
        public static string RunHost(string root, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(root, "KSP.dll"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info)) {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }

    [CollectionDefinition("Game", DisableParallelization = true)]
    public sealed class GameCollection { }
}
