using System.Diagnostics.CodeAnalysis;
using Quamevik.Menu;
using Quamevik.Statistics.Interfaces;
using UnityEngine;

namespace KerbalOverEngineering.Options
{
    // Settings accessed from anywhere in the package.
    public static class Settings
    {
        public static bool Enabled(string key)
        {
            // Only these two keys can ever be on, and each also needs
            // QuamevikCommunityOwnership.Available.
            return (key == "Stock.DlcLz4Cache" || key == "Stock.DlcEarlyPreparation") &&
                   QuamevikCommunityOwnership.Available(key);
        }
    }
}
