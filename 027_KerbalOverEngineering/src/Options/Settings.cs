/*
 * Treats only the full-rate portrait key as enabled.
 */
namespace KerbalOverEngineering.Options
{
    public static class Settings
    {
        public static bool Enabled(string key) { return key == "Stock.PortraitFullRate"; }
    }
}
