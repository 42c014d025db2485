using System.Diagnostics.CodeAnalysis;
using Quamevik.Menu;
using UnityEngine;

namespace KerbalOverEngineering.Options
{
    // Settings accessed from anywhere in the package.
    public static class Settings
    {
        public static bool Enabled(string key)
        {
            // One Settings serves every folder: each key that a folder turns on stays on, the DLC
            // and PQS noise keys only while QuamevikCommunityOwnership.Available; others are off.
            return key == "Stock.CraftLinkIndex" || key == "Stock.NativeTextureEncoder" ||
                   key == "Stock.PortraitFullRate" || key == "Stock.PropellantGaugeLookup" ||
                   key == "Rendering.ShaderConstantUpdates" || key == "Rendering.ShadowDrawBatching" ||
                   (key == "Stock.DlcLz4Cache" || key == "Stock.DlcEarlyPreparation" ||
                    key == "Stock.PqsNoisePreparation") && QuamevikCommunityOwnership.Available(key);
        }
    }
}
