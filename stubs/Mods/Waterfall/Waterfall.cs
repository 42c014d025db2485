// Stand-in for the Waterfall mod: a ModuleWaterfallFX part module builds its plume effects; each
// effect instantiates its model (renderers with their own material copies), drives float and
// vector integrators from the throttle every frame, and tears the model down in CleanupEffect
// (leaving the material copies to Unity, as the mod does). The module's throttle follows its part's
// engine. WaterfallUI, the flight editor add-on, keeps its static Instance after the scene goes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Waterfall
{
    public enum EffectModifierMode { REPLACE = 0, ADD = 1, SUBTRACT = 2, MULTIPLY = 3 }

    public partial class EffectModifier
    {
        public EffectModifierMode effectMode;
        public float scale = 1f, offset;
        /// <summary>
        /// In this stub the input is mapped linearly, as input * scale + offset, and the same value
        /// is written to every output slot. Waterfall's modifiers map their controller value
        /// through a curve.
        /// </summary>
        public void Get(float input, float[] output)
        {
            for (int i = 0; i < output.Length; i++) output[i] = input * scale + offset;
        }
    }

    public partial class EffectIntegrator
    {
        public WaterfallEffect parentEffect;
        public float input;
        public List<EffectModifier> handledModifiers = new List<EffectModifier>();

        public virtual void Update() { }

        public static void Integrate(EffectModifierMode mode, float[] items, float[] modifiers)
        {
            int length = Math.Min(items.Length, modifiers.Length);
            for (int i = 0; i < length; i++) {
                switch (mode) {
                case EffectModifierMode.REPLACE: items[i] = modifiers[i]; break;
                case EffectModifierMode.ADD: items[i] += modifiers[i]; break;
                case EffectModifierMode.SUBTRACT: items[i] -= modifiers[i]; break;
                case EffectModifierMode.MULTIPLY: items[i] *= modifiers[i]; break;
                }
            }
        }
    }

    public partial class EffectIntegrator_Float : EffectIntegrator
    {
        public float[] initialValues, workingValues, modifierData;

        public override void Update()
        {
            Array.Copy(initialValues, workingValues, workingValues.Length);
            foreach (EffectModifier modifier in handledModifiers) {
                modifier.Get(input, modifierData);
                Integrate(modifier.effectMode, workingValues, modifierData);
            }
            Apply();
        }

        protected virtual void Apply() { }
    }

    public partial class EffectFloatIntegrator : EffectIntegrator_Float
    {
        private static readonly int FadeID = Shader.PropertyToID("_Fade");
        public int floatPropertyID;
        public bool testIntensity;
        public List<Renderer> renderers = new List<Renderer>();
        public List<Material> materials = new List<Material>();

        public EffectFloatIntegrator(WaterfallEffect effect, string floatName, float initial, bool testIntensity)
        {
            parentEffect = effect;
            floatPropertyID = Shader.PropertyToID(floatName);
            this.testIntensity = testIntensity;
            foreach (Renderer renderer in effect.effectRenderers) {
                renderers.Add(renderer);
                materials.Add(renderer.material);
            }
            initialValues = new float[renderers.Count];
            for (int i = 0; i < initialValues.Length; i++) initialValues[i] = initial;
            workingValues = new float[renderers.Count];
            modifierData = new float[renderers.Count];
        }

        protected override void Apply()
        {
            for (int i = 0; i < workingValues.Length; i++) {
                float value = workingValues[i];
                if (testIntensity) renderers[i].enabled = value > 0.0001f;
                materials[i].SetFloat(floatPropertyID, value);
                materials[i].SetFloat(FadeID, Mathf.Clamp01(value));
            }
        }
    }

    public partial class EffectIntegrator_Vector3 : EffectIntegrator
    {
        public Vector3[] initialVectorValues, workingVectorValues;
        public List<Transform> xforms = new List<Transform>();
        private float[] modifierData = new float[1];

        /// <summary>
        /// Every modifier here scales the vectors by its first output value, whatever its
        /// effectMode is. Waterfall combines each modifier according to its mode.
        /// </summary>
        public override void Update()
        {
            Array.Copy(initialVectorValues, workingVectorValues, workingVectorValues.Length);
            foreach (EffectModifier modifier in handledModifiers) {
                modifier.Get(input, modifierData);
                for (int i = 0; i < workingVectorValues.Length; i++) workingVectorValues[i] *= modifierData[0];
            }
            for (int i = 0; i < xforms.Count; i++) xforms[i].localScale = workingVectorValues[i];
        }
    }

    public partial class EffectColorIntegrator : EffectIntegrator
    {
        public Color color = Color.white;
        public List<Material> materials = new List<Material>();

        public EffectColorIntegrator(WaterfallEffect effect, Color color)
        {
            parentEffect = effect;
            this.color = color;
            foreach (Renderer renderer in effect.effectRenderers) materials.Add(renderer.material);
        }

        public override void Update()
        {
            foreach (Material material in materials) material.color = color * input;
        }
    }

    public partial class WaterfallModel
    {
        public GameObject modelObject;
        public List<Renderer> renderers = new List<Renderer>();

        public void Initialize(Transform parent, Material template, int meshes)
        {
            modelObject = new GameObject("Waterfall model");
            modelObject.transform.SetParent(parent);
            for (int i = 0; i < meshes; i++) {
                var mesh = new GameObject("plume mesh " + i);
                mesh.transform.SetParent(modelObject.transform);
                var renderer = mesh.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = template;
                renderer.material.renderQueue = 3000 + i;
                renderers.Add(renderer);
            }
        }
    }

    public partial class WaterfallEffect
    {
        public string name = "plume";
        public ModuleWaterfallFX parentModule;
        public WaterfallModel model;
        public List<Renderer> effectRenderers = new List<Renderer>();
        public List<EffectIntegrator> floatIntegrators = new List<EffectIntegrator>();
        public List<EffectIntegrator> intensityIntegrators = new List<EffectIntegrator>();
        public List<EffectIntegrator_Vector3> scaleIntegrators = new List<EffectIntegrator_Vector3>();
        public bool visible;

        public bool InitializeEffect(ModuleWaterfallFX host, bool fromNothing, bool useRelativeScaling)
        {
            parentModule = host;
            model = new WaterfallModel();
            model.Initialize(host.transform, host.template, host.meshesPerEffect);
            effectRenderers.AddRange(model.renderers);
            for (int i = 0; i < effectRenderers.Count; i++)
                effectRenderers[i].material.SetFloat("_Seed", i * 0.618f);
            var intensity = new EffectFloatIntegrator(this, "_Intensity", 0f, true);
            intensity.handledModifiers.Add(new EffectModifier { effectMode = EffectModifierMode.ADD });
            intensityIntegrators.Add(intensity);
            var length = new EffectFloatIntegrator(this, "_Stretch", 1f, false);
            length.handledModifiers.Add(new EffectModifier { effectMode = EffectModifierMode.MULTIPLY, scale = 2f, offset = 0.5f });
            floatIntegrators.Add(length);
            floatIntegrators.Add(new EffectColorIntegrator(this, new Color(1f, 0.6f, 0.3f, 1f)));
            var scale = new EffectIntegrator_Vector3 {
                parentEffect = this,
                initialVectorValues = new[] { useRelativeScaling ? Vector3.one * 0.5f : Vector3.one },
                workingVectorValues = new Vector3[1]
            };
            scale.xforms.Add(model.modelObject.transform);
            scale.handledModifiers.Add(new EffectModifier { effectMode = EffectModifierMode.MULTIPLY, offset = 1f });
            scaleIntegrators.Add(scale);
            return effectRenderers.Count > 0;
        }

        public void Update(ref ulong updateCount)
        {
            float throttle = parentModule.throttle;
            foreach (EffectIntegrator integrator in floatIntegrators) integrator.input = throttle;
            foreach (EffectIntegrator integrator in intensityIntegrators) integrator.input = throttle;
            UpdateIntegratorArray(floatIntegrators);
            visible = UpdateIntegratorArray_TestIntensity(intensityIntegrators);
            if (visible) foreach (EffectIntegrator_Vector3 scale in scaleIntegrators) { scale.input = throttle; scale.Update(); }
            updateCount++;
        }

        private void UpdateIntegratorArray(List<EffectIntegrator> integrators)
        {
            for (int i = 0; i < integrators.Count; i++) {
                EffectIntegrator integrator = integrators[i];
                integrator.Update();
            }
        }

        private bool UpdateIntegratorArray_TestIntensity(List<EffectIntegrator> integrators)
        {
            bool anyVisible = false;
            for (int i = 0; i < integrators.Count; i++) {
                EffectIntegrator integrator = integrators[i];
                integrator.Update();
                if (integrator is EffectIntegrator_Float values)
                    foreach (float value in values.workingValues) anyVisible |= value > 0.0001f;
            }
            return anyVisible;
        }

        public void CleanupEffect()
        {
            if (model != null && model.modelObject != null) UnityEngine.Object.Destroy(model.modelObject);
            effectRenderers.Clear();
            floatIntegrators.Clear();
            intensityIntegrators.Clear();
            scaleIntegrators.Clear();
        }
    }

    public partial class ModuleWaterfallFX : PartModule
    {
        public List<WaterfallEffect> FX = new List<WaterfallEffect>();
        public Material template = new Material(Shader.Find("Waterfall/Additive (Dynamic)"));
        public int meshesPerEffect = 2;
        public float throttle;
        public ulong updateCount;
        private ModuleEngines engine;

        /// <summary>
        /// This stub builds one fixed effect from the module's template material. Waterfall builds
        /// a module's effects from its EFFECT config nodes.
        /// </summary>
        private void Start()
        {
            engine = part != null ? part.FindModuleImplementing<ModuleEngines>() : null;
            var effect = new WaterfallEffect();
            if (effect.InitializeEffect(this, true, false)) FX.Add(effect);
        }

        private void LateUpdate()
        {
            // The throttle controller follows the part's engine: its thrust over its maximum.
            if (engine != null) throttle = engine.GetMaxThrust() > 0f ? engine.GetCurrentThrust() / engine.GetMaxThrust() : 0f;
            foreach (WaterfallEffect effect in FX) effect.Update(ref updateCount);
        }

        private void OnDestroy()
        {
            foreach (WaterfallEffect effect in FX) effect.CleanupEffect();
        }
    }
}

namespace Waterfall.UI
{
    /// <summary>The flight editor window; its Instance is left set when the flight scene goes.</summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class WaterfallUI : MonoBehaviour
    {
        public static WaterfallUI Instance { get; private set; }
        private void Awake() { Instance = this; }
    }
}
