// Stand-in for the game's core scene and start types: KSPAddon, GameScenes, HighLogic, KSPUtil,
// Versioning (1.12.5, as measured), InputLockManager.
using System;
using System.Collections.Generic;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public partial class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorVAB = 6, EditorSPH = 7, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9, AllGameScenes = 10, FlightEditorAndKSC = 11, FlightAndEditor = 12, FlightAndKSC = 13 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8, PSYSTEM = 9, MISSIONBUILDER = 10 }

public partial class HighLogic : MonoBehaviour
{
    public static HighLogic fetch;
    public static GameScenes LoadedScene { get; set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsGame => LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.SPACECENTER ||
        LoadedScene == GameScenes.EDITOR || LoadedScene == GameScenes.TRACKSTATION;
    public static bool LoadedSceneHasPlanetarium => LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.TRACKSTATION ||
        LoadedScene == GameScenes.SPACECENTER;
    public GUISkin skin = new GUISkin();
    public static GUISkin Skin => fetch != null ? fetch.skin : null;
    private void Awake() { fetch = this; }
}

public static partial class KSPUtil
{
    /// <summary>The game folder, with a trailing separator; set by the host stand-in.</summary>
    public static string ApplicationRootPath { get; set; } = AppContext.BaseDirectory;
}

public static partial class Versioning
{
    // Measured against KSP 1.12.5.
    public static int version_major => 1;
    /// <summary>
    /// These values are fixed here, unlike the game's own Versioning, which reports the build that
    /// is actually running; in this stub any version check sees 1.12.5.
    /// </summary>
    public static int version_minor => 12;
    public static int Revision => 5;
    public static string VersionString => "1.12.5";
}

[Flags]
public enum ControlTypes : ulong { None = 0, KSP_WINDOW = 1UL << 40, All = ulong.MaxValue }

public static partial class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
    public static ControlTypes GetControlLock(string lockID) => lockStack.TryGetValue(lockID, out ControlTypes l) ? l : ControlTypes.None;
}
