// Stand-in for EVE's raymarched volume: its config (cloud types with edge hardness, density and
// density curve keys, the coverage map, a particle field), and the curve texture baker, which blends
// neighbouring cloud types per column and accumulates coverage down each column (one column per
// thread).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using Utils;

namespace Atmosphere
{
    public partial class CloudType
    {
        public float NoiseEdgeHardness { get; set; }
        public float Density { get; set; }
        public AnimationCurve DensityCurve { get; set; } = new AnimationCurve();

        public CloudType() { }

        public CloudType(ConfigNode node)
        {
            NoiseEdgeHardness = Number(node.GetValue("noiseEdgeHardness"));
            Density = Number(node.GetValue("density"));
            foreach (string key in node.GetNode("densityCurve")?.GetValues("key") ?? new string[0]) {
                string[] parts = key.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                DensityCurve.AddKey(Number(parts[0]), Number(parts[1]));
            }
        }

        static float Number(string text) => text == null ? 0f : float.Parse(text, CultureInfo.InvariantCulture);
    }

    public partial class NoiseWrapper
    {
        public float ErosionDepth { get; set; }
    }

    public partial class CloudsRaymarchedVolume
    {
        public List<CloudType> cloudTypes = new List<CloudType>();
        public Texture2D curveTexture;
        public TextureWrapper coverageMap;
        public ParticleField particleField;

        public CloudsRaymarchedVolume() { }

        public CloudsRaymarchedVolume(ConfigNode node)
        {
            foreach (ConfigNode type in node.GetNodes("cloudType")) cloudTypes.Add(new CloudType(type));
            ConfigNode coverage = node.GetNode("coverageMap"), particles = node.GetNode("particleField");
            if (coverage != null) coverageMap = new TextureWrapper(coverage);
            if (particles != null) particleField = new ParticleField { particleCount = int.Parse(particles.GetValue("particleCount")) };
            if (cloudTypes.Count > 0) BakeCurvesTexture(128);
        }

        public float EvaluateDensityValue(int cloudType, float altitude, float minAltitude, float maxAltitude)
        {
            AnimationCurve curve = cloudTypes[cloudType].DensityCurve;
            if (curve.keys.Length == 0) return 0f;
            return curve.Evaluate(Mathf.InverseLerp(minAltitude, maxAltitude, altitude));
        }

        public void BakeCurvesTexture(int resolution)
        {
            Color[] curvesColors = new Color[resolution * resolution];
            for (int column = 0; column < resolution; column++)
                for (int row = 0; row < resolution; row++)
                    curvesColors[column + row * resolution] = new Color(EvaluateDensityValue(column * cloudTypes.Count / resolution,
                        row / (float)(resolution - 1), 0f, 1f), 0f, 0f, 1f);
            Color[] accumulatedVerticalCoverageColors = new Color[resolution * resolution];
            Parallel.For(0, resolution, x =>
            {
                float accumulated = 0f;
                float position = x / (float)(resolution - 1) * (cloudTypes.Count - 1);
                int lower = (int)position;
                int upper = Math.Min(lower + 1, cloudTypes.Count - 1);
                float blend = position - lower;
                for (int z = 0; z < resolution; z++)
                {
                    int index = x + z * resolution;
                    float hardness = Mathf.Lerp(Mathf.Clamp01(Mathf.Max(1f - cloudTypes[lower].NoiseEdgeHardness, 1e-10f)),
                        Mathf.Clamp01(Mathf.Max(1f - cloudTypes[upper].NoiseEdgeHardness, 1e-10f)), blend);
                    float coverage = curvesColors[index].r * Mathf.Lerp(cloudTypes[lower].Density, cloudTypes[upper].Density, blend);
                    accumulated += coverage * (1f - accumulated);
                    accumulatedVerticalCoverageColors[index] = new Color(coverage, accumulated, hardness, curvesColors[index].a);
                }
            });
            curveTexture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            curveTexture.SetPixels(accumulatedVerticalCoverageColors);
            curveTexture.Apply();
        }
    }
}
