// Stand-in for the game's aerodynamic curves and drag cubes: FloatCurve (over AnimationCurve),
// PhysicsGlobals (the drag surface curves) and DragCubeList's surface drag and area queries.
using UnityEngine;

public partial class FloatCurve
{
    public AnimationCurve Curve;
    public FloatCurve() { Curve = new AnimationCurve(); }
    public void Add(float time, float value) { Curve.AddKey(time, value); }
    public float Evaluate(float time) => Curve.Evaluate(time);
}

public partial class PhysicsGlobals
{
    public partial class SurfaceCurvesList
    {
        public FloatCurve dragCurveTail = new FloatCurve();
        public FloatCurve dragCurveSurface = new FloatCurve();
        public FloatCurve dragCurveTip = new FloatCurve();
        public FloatCurve dragCurveMultiplier = new FloatCurve();
    }

    public partial class LiftingSurfaceCurve
    {
        public FloatCurve liftCurve = new FloatCurve();
    }

    /// <summary>
    /// Drag per unit area of a face whose normal meets the flow at normalized dot (0 tail-on,
    /// 0.5 side-on, 1 tip-on), at the given Mach number.
    /// </summary>
    public static float DragCurveValue(SurfaceCurvesList curves, float dotNormalized, float mach)
    {
        float multiplier = curves.dragCurveMultiplier.Evaluate(mach);
        if (dotNormalized <= 0.5f)
            return Mathf.Lerp(curves.dragCurveTail.Evaluate(mach), curves.dragCurveSurface.Evaluate(mach), dotNormalized * 2f) * multiplier;
        return Mathf.Lerp(curves.dragCurveSurface.Evaluate(mach), curves.dragCurveTip.Evaluate(mach), (dotNormalized - 0.5f) * 2f) * multiplier;
    }
}

public partial class DragCubeList
{
    public partial struct CubeData
    {
        public Vector3 dragVector;
        public Vector3 liftForce;
        public float area;
        public float areaDrag;
        public float depth;
        public float crossSectionalArea;
        public float exposedArea;
        public float dragCoeff;
        public float taperDot;

        public void Reset()
        {
            dragVector = Vector3.zero; liftForce = Vector3.zero;
            area = areaDrag = depth = crossSectionalArea = exposedArea = dragCoeff = taperDot = 0f;
        }
    }

    private static Vector3[] faceDirections = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };

    // Per face (right, left, up, down, forward, back): occluded area, drag weight and depth.
    protected float[] areaOccluded = new float[6];
    protected float[] weightedDrag = new float[6];
    protected float[] weightedDepth = new float[6];

    public PhysicsGlobals.SurfaceCurvesList SurfaceCurves = new PhysicsGlobals.SurfaceCurvesList();
    public FloatCurve DragCurveCd = new FloatCurve();
    public FloatCurve DragCurveCdPower = new FloatCurve();
    public FloatCurve DragCurveMultiplier = new FloatCurve();
    public PhysicsGlobals.LiftingSurfaceCurve BodyLiftCurve = new PhysicsGlobals.LiftingSurfaceCurve();

    public void SetFace(int face, float area, float drag, float depth)
    { areaOccluded[face] = area; weightedDrag[face] = drag; weightedDepth[face] = depth; }

    /// <summary>Drag, lift and areas of the cube for a flow along direction at Mach number mach.</summary>
    public void AddSurfaceDragDirection(Vector3 direction, float mach, ref CubeData data)
    {
        float totalDot = 0f;
        data.Reset();
        data.dragVector = direction;
        for (int i = 0; i < 6; i++)
        {
            Vector3 normal = faceDirections[i];
            float dot = Vector3.Dot(direction, normal);
            float value = areaOccluded[i] * PhysicsGlobals.DragCurveValue(SurfaceCurves, (dot + 1f) * 0.5f, mach);
            float weight = weightedDrag[i];
            data.area += value;
            float coefficient = weight < 1f ? Mathf.Pow(DragCurveCd.Evaluate(weight), DragCurveCdPower.Evaluate(mach)) : weight;
            data.areaDrag += value * coefficient;
            data.crossSectionalArea += areaOccluded[i] * Mathf.Clamp01(dot);
            float exponent = weight < 1f && weight > 0.01f ? 1f / weight : 1f;
            data.exposedArea += value / DragCurveMultiplier.Evaluate(mach) * exponent;
            if (dot <= 0f) continue;
            totalDot += dot;
            double lift = BodyLiftCurve.liftCurve.Evaluate(dot);
            if (!double.IsNaN(lift))
                data.liftForce += -normal * (dot * areaOccluded[i] * weightedDrag[i] * (float)lift);
            data.depth += dot * weightedDepth[i];
            data.taperDot += dot * exponent;
        }
        if (totalDot > 0f)
        {
            float reciprocal = 1f / totalDot;
            data.depth *= reciprocal;
            data.taperDot *= reciprocal;
        }
        if (data.area > 0f)
        {
            data.dragCoeff = data.areaDrag / data.area;
            data.areaDrag = data.area * data.dragCoeff;
        }
        else data.dragCoeff = data.areaDrag = 0f;
    }

    /// <summary>The area the cube shows along direction: each face's area times how far it faces it.</summary>
    public float GetCubeAreaDir(Vector3 direction, float[] areas)
    {
        float area = 0f;
        for (int i = 0; i < 6; i++)
        {
            float dot = Vector3.Dot(direction, faceDirections[i]);
            if (dot > 0f) area += areas[i] * dot;
        }
        return area;
    }
}
