// Stand-in for the game's settings classes: each Apply method sets Unity's texture limit once.
using UnityEngine;

public partial class GameSettings
{
    public static int TEXTURE_QUALITY = 0;
    public static void ApplySettings() { QualitySettings.masterTextureLimit = TEXTURE_QUALITY; }
    public static void ApplyEngineSettings() { QualitySettings.masterTextureLimit = TEXTURE_QUALITY; }
}

public partial class VideoSettings
{
    public static void ApplySettings() { QualitySettings.masterTextureLimit = GameSettings.TEXTURE_QUALITY; }
}
