// Stand-in for Firefly: AtmoFxModule (per-vessel effects, removed wholly or only their envelopes)
// and the GUI window manager with its effect editor and colour picker textures.
using System.Collections.Generic;
using UnityEngine;

namespace Firefly
{
    public partial class FxVessel
    {
        public List<Material> materials = new List<Material>();
        public void Dispose() { foreach (Material m in materials) Object.Destroy(m); materials.Clear(); }
    }

    public partial class AtmoFxModule : VesselModule
    {
        public bool isLoaded;
        public FxVessel fxVessel;
        public int commandBuffers;

        /// <summary>
        /// This stub only zeroes a counter; Firefly's method removes the vessel's effect command
        /// buffer from the camera and releases it.
        /// </summary>
        public void DestroyCommandBuffer() => commandBuffers = 0;

        public void RemoveVesselFx(bool onlyEnvelopes)
        {
            if (!isLoaded) return;
            DestroyCommandBuffer();
            if (onlyEnvelopes) return;
            if (fxVessel != null) fxVessel.Dispose();
            fxVessel = null;
            isLoaded = false;
        }
    }
}

namespace Firefly.GUI
{
    public partial class Window
    {
        public static List<Window> AllWindows = new List<Window>();
        public string title;
    }

    public partial class ColorPickerWindow : Window
    {
        private Texture2D hueTex, pickerTex, colorTex, hueSelectorTex, pickerSelectorTex;
        private Texture2D[] sliderTex = new Texture2D[3];

        public void Open()
        {
            hueTex = new Texture2D(1, 64);
            pickerTex = new Texture2D(64, 64);
            colorTex = new Texture2D(1, 1);
            hueSelectorTex = new Texture2D(8, 2);
            pickerSelectorTex = new Texture2D(4, 4);
            for (int i = 0; i < sliderTex.Length; i++) sliderTex[i] = new Texture2D(64, 1);
        }
    }

    public partial class EffectEditor : Window
    {
        public ColorPickerWindow colorPicker = new ColorPickerWindow { title = "Color picker" };
    }

    public partial class WindowManager : MonoBehaviour
    {
        private EffectEditor effectEditor;

        private void Awake()
        {
            effectEditor = new EffectEditor { title = "Effect editor" };
            Window.AllWindows.Add(effectEditor);
            Window.AllWindows.Add(effectEditor.colorPicker);
        }

        private void OnDestroy() { }
    }
}
