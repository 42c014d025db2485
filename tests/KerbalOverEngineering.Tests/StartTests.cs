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
    }
}
