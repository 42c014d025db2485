// Stand-in for the Deferred mod: Deferred.Deferred handles the scene's cameras on every scene load
// and subscribes its camera-change handler each time (as the mod does); ScreenSpaceReflections
// registers its camera in Start and has the misspelt OnDestory that Unity never calls.
using System.Collections.Generic;
using UnityEngine;

namespace Deferred
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public partial class Deferred : MonoBehaviour
    {
        public int camerasHandled;
        public CameraManager.CameraMode lastMode;

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            GameEvents.onLevelWasLoaded.Add(OnSceneLoaded);
            HandleCameras();
        }

        private void OnSceneLoaded(GameScenes scene) { HandleCameras(); }

        public void HandleCameras()
        {
            camerasHandled = Camera.allCameras.Length;
            GameEvents.OnCameraChange.Add(OnCameraChange);
        }

        public void OnCameraChange(CameraManager.CameraMode mode)
        {
            lastMode = mode;
            camerasHandled = Camera.allCameras.Length;
        }
    }

    public partial class ScreenSpaceReflections : MonoBehaviour
    {
        public static Dictionary<Camera, ScreenSpaceReflections> CameraToSSR = new Dictionary<Camera, ScreenSpaceReflections>();
        public Camera targetCamera;

        public void Start()
        {
            if (targetCamera != null) CameraToSSR[targetCamera] = this;
        }

        public void OnDestory()
        {
            if (targetCamera != null && CameraToSSR.TryGetValue(targetCamera, out var owner) && owner == this)
                CameraToSSR.Remove(targetCamera);
        }
    }
}
