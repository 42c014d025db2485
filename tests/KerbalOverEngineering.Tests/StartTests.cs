/*
 * Checks three things about start-up. Bootstrap installs the rows the manifest lists. The manifest
 * reader keeps known kinds and rejects unknown ones. A choice saved in the options window changes
 * which payloads the next start installs, while the start that saved it still installs them all.
 */
using System;
using System.IO;
using System.Linq;
using Quamevik.Menu;
using Xunit;

namespace KerbalOverEngineering.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        [Fact]
        public void BootstrapInstallsTheManifestRows()
        {
            Session.Start();
            Assert.True(Session.Logged("[StockOverEngineering] terrain-blend Installed"));
        }

        [Fact]
        public void EnabledModulesFiltersRowsAndRejectsUnknownKinds()
        {
            Session.Start();
            string manifest = Path.GetTempFileName();
            try {
                // Rows are tab-separated with five fields. Both kinds are known, so both rows come
                // back.
                File.WriteAllLines(manifest, new[] { "terrain-blend\ta\tb\t\t", "crew-pause\ta\tb\t\t" });
                Assert.Equal(2, StartupOptions.EnabledModules(manifest).Count());
                File.WriteAllLines(manifest, new[] { "terrain-blend\ta\tb\t\t", "warp-drive\ta\tb\t\t" });
                // ToList makes the whole sequence be read inside the lambda, so the exception
                // surfaces there even if the reader yields rows lazily.
                Assert.Throws<InvalidDataException>(() => StartupOptions.EnabledModules(manifest).ToList());
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => StartupOptions.Enabled("warp-drive"));
            } finally {
                File.Delete(manifest);
            }
        }

        [Fact]
        public void OptionsWindowSavesAndTheNextStartReadsIt()
        {
            // A private copy of the game is used so the options.cfg written here can't change what
            // the shared session or later tests start with.
            string game = Session.CopyGame();
            string options = Path.Combine(game, "GameData", "KerbalOverEngineering", "PluginData", "options.cfg");
            // Opens the Terrain & Maps page, clears its Enabled box and saves, all within one host
            // run.
            string first = Session.RunHost(game, "--toolbar", "--click", "Terrain & Maps", "--click", "Enabled", "--click", "Save");
            Assert.Contains("[Host GUI] Toggle [x] Enabled", first);
            Assert.Contains("[Host GUI] Label Saved.", first);
            Assert.Contains("terrain = false", File.ReadAllLines(options));
            Assert.Contains("physics = true", File.ReadAllLines(options));
            // The run that saved still installed terrain-blend, because options only take effect
            // at the next start.
            Assert.Contains("terrain-blend Installed", first);
            string second = Session.RunHost(game);
            Assert.DoesNotContain("terrain-blend Installed", second);
            // CopyGame's result sits one level below the folder that is removed, so the whole copy
            // goes.
            Directory.Delete(Path.GetDirectoryName(game), true);
        }
    }
}
