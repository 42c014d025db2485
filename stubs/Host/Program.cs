// The program's start: `dotnet out/KSP/KSP.dll [--stock] [--toolbar] [--click TEXT]...`.
// It runs the startup scenes in order: loading (Instantly), main menu, space centre, flight (5 s of
// real time, with the map view open for a few frames), back to the main menu, then quits. --stock starts from a stock GameData (this plug-in and Harmony
// only, copied beside the game folder); --toolbar presses the mod toolbar buttons at the space
// centre and logs the window they open; each --click presses the control with that text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = AppContext.BaseDirectory;
            if (args.Contains("--stock")) root = StockCopy(root);
            var clicks = new List<string>();
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--click") clicks.Add(args[i + 1]);
            Runner.Boot(root);
            Runner.LoadScene(GameScenes.MAINMENU);
            Runner.LoadScene(GameScenes.SPACECENTER);
            if (args.Contains("--toolbar")) {
                foreach (var button in Runner.Launcher.Buttons.ToList()) {
                    Debug.Log("[Host] Pressing toolbar button " + (button.texture != null ? button.texture.name : "?"));
                    button.Press();
                }
                Runner.Frames(2);
                Runner.DumpGui();
                foreach (string text in clicks) {
                    Debug.Log("[Host] Clicking '" + text + "': " + (Runner.Click(text) ? "done" : "not shown"));
                    Runner.DumpGui();
                }
            }
            Runner.LoadScene(GameScenes.FLIGHT);
            // The player stays in flight 5 s of real time, frames paced at the game's 50 Hz, past
            // the vessel's arrival at the Mun (Approach), and looks at the map view for a few frames.
            float start = Time.realtimeSinceStartup;
            for (int frame = 0; Time.realtimeSinceStartup < start + 5f; frame++) {
                if (frame == 30) MapView.EnterMapView();
                if (frame == 35) MapView.ExitMapView();
                Runner.Frames(1);
                System.Threading.Thread.Sleep(19);
            }
            Runner.LoadScene(GameScenes.MAINMENU);
            Runner.Quit();
            return 0;
        }

        /// <summary>A game folder beside this one with a stock GameData: Squad, Harmony and this plug-in.</summary>
        private static string StockCopy(string root)
        {
            string stock = Path.GetFullPath(Path.Combine(root, "..", "KSP-stock"));
            Copy(root, stock);
            return stock;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string directory in Directory.GetDirectories(from)) {
                string name = Path.GetFileName(directory);
                if (Path.GetFileName(from) == "GameData" && name != "Squad" && name != "SquadExpansion" && name != "000_Harmony" && name != "KerbalOverEngineering") continue;
                Copy(directory, Path.Combine(to, name));
            }
        }
    }
}
