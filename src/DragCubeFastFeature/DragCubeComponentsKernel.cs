/*
 * Computes the same nine drag-cube result fields as DragCubeFastMath.Evaluate, using the same
 * per-face operations in the same order. It accumulates them in locals and assigns the result
 * struct once at the end, instead of resetting it and updating its fields in place. Curve lookups
 * go through the ICurves struct passed by ref, so any values it caches persist across all six
 * faces.
 */
using UnityEngine;

static class DragCubeComponentsKernel
{
    internal static void Evaluate<T>(Vector3 direction, Vector3[] faces, float[] occluded,
        float[] drag, float[] depth, ref T curves, ref DragCubeList.CubeData result)
        where T : struct, DragCubeFastMath.ICurves
    {
        var lift = default(Vector3);
        float area = 0, areaDrag = 0, cross = 0, exposed = 0, taperDot = 0;
        float taper = 0, dragCoefficient = 0, frontal = 0, total = 0, multiplier = 0;

        for(int i = 0; i < 6; i++)
        {
            Vector3 normal = faces[i];
            float dot = direction.x * normal.x + direction.y * normal.y + direction.z * normal.z;
            // (dot + 1) * 0.5 maps a dot in [-1, 1] onto [0, 1]; for example, dot 0.6 gives 0.8.
            float occl = occluded[i], value = occl * curves.Surface((dot + 1) * 0.5f, i);
            float weight = drag[i];
            bool damped = weight < 1;
            area += value;
            float coefficient = damped ? curves.Coefficient(weight, i) : weight;
            areaDrag += value * coefficient;
            float calc = dot < 0 ? 0 : dot > 1 ? 1 : dot;
            cross += occl * calc;
            // Damped faces with a weight above 0.01 use 1 / weight, so weight 0.5 gives 2; weight
            // 0.005, or any weight of 1 and above, gives 1.
            float exponent = damped && weight > 0.01f ? 1 / weight : 1;
            // The multiplier is read once on the first face and reused for the other five.
            if(i == 0) multiplier = curves.Multiplier();
            exposed += value / multiplier * exponent;

            if(dot <= 0) continue;
            total += dot;
            double lifting = curves.Lift(dot, i);
            if(!double.IsNaN(lifting))
            {
                float lifted = dot * occl * drag[i] * (float)lifting;
                lift.x += -normal.x * lifted;
                lift.y += -normal.y * lifted;
                lift.z += -normal.z * lifted;
            }
            taper += dot * depth[i];
            taperDot += dot * exponent;
        }

        if(total > 0)
        {
            float reciprocal = 1 / total;
            taper *= reciprocal;
            taperDot *= reciprocal;
        }
        if(area > 0) { dragCoefficient = areaDrag / area; frontal = area; }

        result.liftForce = lift;
        result.dragVector = direction;
        result.area = area;
        // When area is not positive, frontal and dragCoefficient both stay 0, so areaDrag is 0.
        result.areaDrag = frontal * dragCoefficient;
        result.depth = taper;
        result.crossSectionalArea = cross;
        result.exposedArea = exposed;
        result.dragCoeff = dragCoefficient;
        result.taperDot = taperDot;
    }
}
