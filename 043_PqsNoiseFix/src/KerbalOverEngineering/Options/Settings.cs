/*
 * Reports a feature enabled only for the "Stock.PqsNoisePreparation" key, and only when
 * QuamevikCommunityOwnership.Available also accepts it.
 */
namespace KerbalOverEngineering.Options
{
    public static class Settings
    {
        public static bool Enabled(string key) => key == "Stock.PqsNoisePreparation" && QuamevikCommunityOwnership.Available(key);
    }
}
