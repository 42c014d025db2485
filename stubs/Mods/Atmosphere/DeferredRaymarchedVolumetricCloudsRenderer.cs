// Stand-in for EVE's deferred volumetric clouds renderer, one per camera: its materials, two
// command buffers and render targets (two single targets and a history), and the static
// camera registry, which keeps a camera until EVE is told otherwise.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Utils;

namespace Atmosphere
{
    public partial class DeferredRaymarchedVolumetricCloudsRenderer : MonoBehaviour
    {
        public static Dictionary<Camera, DeferredRaymarchedVolumetricCloudsRenderer> CameraToDeferredRaymarchedVolumetricCloudsRenderer =
            new Dictionary<Camera, DeferredRaymarchedVolumetricCloudsRenderer>();
        Camera targetCamera;
        Material reconstructCloudsMaterial, unpackRaysMaterial;
        History<CommandBuffer> commandBuffer;
        RenderTexture newRaysRT, newMotionVectorsRT;
        History<RenderTexture> historyRT;

        public void Initialize()
        {
            targetCamera = GetComponent<Camera>();
            reconstructCloudsMaterial = new Material(Shader.Find("EVE/ReconstructRaymarchedClouds"));
            unpackRaysMaterial = new Material(Shader.Find("EVE/UnpackRaymarchedClouds"));
            commandBuffer = new History<CommandBuffer>(2, 1, 1);
            commandBuffer.array[0, 0, 0] = new CommandBuffer();
            commandBuffer.array[1, 0, 0] = new CommandBuffer();
            InitRenderTextures();
            targetCamera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, commandBuffer.array[0, 0, 0]);
            targetCamera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, commandBuffer.array[1, 0, 0]);
            CameraToDeferredRaymarchedVolumetricCloudsRenderer[targetCamera] = this;
        }

        void InitRenderTextures()
        {
            int width = Screen.width / 4, height = Screen.height / 4;
            newRaysRT = RenderTextureUtils.CreateRenderTexture(width, height, RenderTextureFormat.ARGBHalf);
            newMotionVectorsRT = RenderTextureUtils.CreateRenderTexture(width, height, RenderTextureFormat.RGHalf);
            historyRT = RenderTextureUtils.CreateRTHistoryManager(1, 2, width, height, RenderTextureFormat.ARGBHalf);
        }

        public void ReleaseRenderTextures()
        {
            if (newRaysRT != null) newRaysRT.Release();
            if (newMotionVectorsRT != null) newMotionVectorsRT.Release();
            RenderTextureUtils.ReleaseRTHistoryManager(historyRT);
        }

        public void Cleanup()
        {
            if (commandBuffer == null) return;
            if (targetCamera != null)
            {
                targetCamera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, commandBuffer.array[0, 0, 0]);
                targetCamera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, commandBuffer.array[1, 0, 0]);
            }
            ReleaseRenderTextures();
        }

        void OnDestroy()
        {
            Cleanup();
        }
    }
}
