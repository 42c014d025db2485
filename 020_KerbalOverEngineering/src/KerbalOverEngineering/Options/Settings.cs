/*
 * Reports an option as enabled only when its key is exactly Stock.NativeTextureEncoder.
 */
using KerbalOverEngineering;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalOverEngineering.Options
{
    public static class Settings
    {
        public static bool Enabled(string key) { return key == "Stock.NativeTextureEncoder"; }
    }
}
