/*
 * Runs at startup and, unless an environment variable disables it, turns off the persistent async
 * upload buffer. On the first main-menu or flight scene request it installs and enables the part
 * texture archive exactly once, logging the outcome.
 */
using System;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class StockAssetCpuLifetime : MonoBehaviour
{
    private bool prepareTextures;

    private void Awake()
    {
        // Setting the variable to exactly "0" removes the component before any setting changes or
        // event subscription.
        if (Environment.GetEnvironmentVariable("QUAMEVIK_STOCK_ASSET_CPU_LIFETIME") == "0") { Destroy(this); return; }
        bool previous = QualitySettings.asyncUploadPersistentBuffer;
        QualitySettings.asyncUploadPersistentBuffer = false;
        Debug.Log("[QUAMEVIK AssetLifetime] upload_buffer_persistent=" +
            QualitySettings.asyncUploadPersistentBuffer + " previous=" + previous +
            " configured_mib=" + QualitySettings.asyncUploadBufferSize);
        prepareTextures = true;
        DontDestroyOnLoad(gameObject);
        GameEvents.onGameSceneLoadRequested.Add(AfterAssetLoad);
    }

    private void AfterAssetLoad(GameScenes scene)
    {
        // Requests for other scenes are ignored until one of these two arrives, and clearing the
        // flag blocks any later run.
        if (!prepareTextures ||
            (scene != GameScenes.MAINMENU && scene != GameScenes.FLIGHT)) return;
        prepareTextures = false;
        try
        {
            string status = PartTextureMemory.Install();
            Debug.Log("[QUAMEVIK AssetLifetime] part_texture_memory=" + status);
            // Only the exact "Installed" status enables archiving; any other status is only
            // logged.
            if (status == "Installed") PartTextureMemory.SetEnabled(true);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[QUAMEVIK AssetLifetime] " + exception);
        }
    }
    private void OnDestroy()
    {
        GameEvents.onGameSceneLoadRequested.Remove(AfterAssetLoad);
    }
}
