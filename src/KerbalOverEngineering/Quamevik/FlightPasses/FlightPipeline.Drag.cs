using System;
using UnityEngine;

namespace Quamevik.FlightPasses {
    internal static partial class FlightPipeline {
        /// <summary>Drag cube faces in the order +x, -x, +y, -y, +z, -z.</summary>
        private static readonly Vector3[] cubeFaces = {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
        };

            /// <summary>
            /// Evaluates the part's drag cube for a flow along the local direction with this step's
            /// drag response, so the Mach curves are read once per step rather than per part. A face
            /// facing the flow (dot 1) takes the forward value, a face along it (dot 0) the cross
            /// value and a trailing face the reverse value, scaled by the pressure factor.
            /// </summary>
            private static void SetDragCubeDrag(DragCubeList cubes, Vector3 direction) {
                DragResponse response = frameSample.ReadDragResponse();
                PhysicsGlobals globals = PhysicsGlobals.Instance;
                float[] occluded = cubes.areaOccluded, weights = cubes.weightedDrag,
                    depths = cubes.weightedDepth;
                float area = 0f, areaDrag = 0f, cross = 0f, exposed = 0f, depth = 0f, taper = 0f,
                    positive = 0f;
                Vector3 lift = Vector3.zero;
                for (int i = 0; i < 6; i++) {
                    Vector3 normal = cubeFaces[i];
                    float dot = Vector3.Dot(direction, normal);
                    float normalized = (dot + 1f) * 0.5f;
                    double surface = normalized <= 0.5f ?
                        response.ReverseFlow + (response.CrossFlow - response.ReverseFlow) * normalized * 2f :
                        response.CrossFlow + (response.ForwardFlow - response.CrossFlow) * (normalized - 0.5f) * 2f;
                    float value = occluded[i] * (float)(surface * response.PressureScale);
                    float weight = weights[i];
                    area += value;
                    // Faces with a weight below 1 are damped through the Cd curve raised to this
                    // step's power.
                    float coefficient = weight < 1f ? (float)Math.Pow(globals.dragCurveCd.Evaluate(weight),
                        response.CoefficientPower) : weight;
                    areaDrag += value * coefficient;
                    cross += occluded[i] * Mathf.Clamp01(dot);
                    float exponent = weight < 1f && weight > 0.01f ? 1f / weight : 1f;
                    if (response.PressureScale != 0d)
                        exposed += (float)(value / response.PressureScale) * exponent;
                    if (dot <= 0f)
                        continue;
                    positive += dot;
                    double lifting = globals.bodyLiftCurve.liftCurve.Evaluate(dot);
                    if (!double.IsNaN(lifting))
                        lift += -normal * (dot * occluded[i] * weight * (float)lifting);
                    depth += dot * depths[i];
                    taper += dot * exponent;
                }
                if (positive > 0f) {
                    depth /= positive;
                    taper /= positive;
                }
                float coefficientMean = area > 0f ? areaDrag / area : 0f;
                cubes.Area = area;
                cubes.AreaDrag = area * coefficientMean;
                cubes.DragCoeff = coefficientMean;
                cubes.CrossSectionalArea = cross;
                cubes.ExposedArea = exposed;
                cubes.Depth = depth;
                cubes.TaperDot = taper;
                cubes.LiftForce = lift;
            }
    }
}
