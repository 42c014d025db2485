// Stand-in for the Scatterer mod: the sky node loads its precomputed atmosphere atlases from raw
// files; temporal anti-aliasing picks a motion-vector mode for each vessel renderer whose model
// matrix moved; in scenes with a planetarium each sun flare hooks the scaled camera, which lives
// across scenes, and (as in the mod) its hook is not removed when the flare goes away.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Scatterer
{
    public partial class SkyNode : MonoBehaviour
    {
        public int atlasWidth = 256, atlasHeight = 128;
        public TextureFormat atlasFormat = TextureFormat.RGBAHalf;
        public Texture2D transmittance;

        public void LoadPrecomputedAtmo(string path)
        {
            Texture2D texture = new Texture2D(atlasWidth, atlasHeight, atlasFormat, false);
            texture.LoadRawTextureData(File.ReadAllBytes(path));
            texture.Apply();
            transmittance = texture;
        }
    }

    public partial class TemporalAntiAliasing : MonoBehaviour
    {
        public class VesselRenderer
        {
            public Renderer renderer;
            public Matrix4x4 previousModelMatrix;
        }

        public List<VesselRenderer> vesselRenderers = new List<VesselRenderer>();

        public void UpdateVesselRendererMotionModes()
        {
            for (int i = 0; i < vesselRenderers.Count; i++) {
                VesselRenderer entry = vesselRenderers[i];
                bool objectMotion = entry.renderer.motionVectorGenerationMode == MotionVectorGenerationMode.Object;
                Matrix4x4 modelMatrix = entry.renderer.localToWorldMatrix;
                bool moved = HasModelMatrixChanged(modelMatrix, entry.previousModelMatrix);
                if (moved != objectMotion)
                    entry.renderer.motionVectorGenerationMode = moved ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
                entry.previousModelMatrix = modelMatrix;
            }
        }

        public static bool HasModelMatrixChanged(Matrix4x4 current, Matrix4x4 previous)
        {
            float largest = 0f;
            for (int i = 0; i < 16; i++) largest = Mathf.Max(largest, Mathf.Abs(current[i] - previous[i]));
            return largest > 0.00001f;
        }
    }

    public partial class SunFlare : MonoBehaviour
    {
        public SunflareCameraHook hook;

        private void Start()
        {
            GameObject scaledCamera = GameObject.Find("Scatterer scaled camera");
            if (scaledCamera == null) {
                scaledCamera = new GameObject("Scatterer scaled camera");
                scaledCamera.AddComponent<Camera>();
                DontDestroyOnLoad(scaledCamera);
            }
            hook = scaledCamera.AddComponent<SunflareCameraHook>();
            hook.flare = this;
        }
    }

    public partial class SunflareCameraHook : MonoBehaviour
    {
        public SunFlare flare;
        public int renders;

        private void OnPostRender() { if (flare != null) renders++; }
    }

    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public partial class ScattererCore : MonoBehaviour
    {
        private void Start()
        {
            if (HighLogic.LoadedSceneHasPlanetarium) new GameObject("Sun flare").AddComponent<SunFlare>();
        }
    }
}
