// Stand-in for the game's aerodynamic globals and drag cube results read by the flight passes:
// PhysicsGlobals.Instance with its Mach drag and lift curves (the values Physics.cfg ships), and
// the drag cube's per-direction results and weighted bounds.
using UnityEngine;

public partial class PhysicsGlobals : MonoBehaviour
{
    private static PhysicsGlobals instance;

    /// <summary>Created with the shipped curves the first time it is asked for, as the loading scene does.</summary>
    public static PhysicsGlobals Instance {
        get {
            if (instance == null) {
                var holder = new GameObject("PhysicsGlobals");
                DontDestroyOnLoad(holder);
                instance = holder.AddComponent<PhysicsGlobals>();
            }
            return instance;
        }
    }

    public LiftingSurfaceCurve bodyLiftCurve = new LiftingSurfaceCurve();
    public FloatCurve dragCurveTail = Curve(0f, 1f, 1f, 1f, 5f, 1f);
    public FloatCurve dragCurveSurface = Curve(0f, 0.02f, 0.85f, 0.02f, 1.1f, 0.0625f, 5f, 0.05f);
    public FloatCurve dragCurveTip = Curve(0f, 1f, 0.85f, 1.19f, 1.1f, 2.83f, 5f, 4f);
    public FloatCurve dragCurveMultiplier = Curve(0f, 0.5f, 0.85f, 0.6f, 1.1f, 0.9f, 5f, 0.8f);
    public FloatCurve dragCurveCdPower = Curve(0f, 1f, 1.1f, 1.2f, 5f, 1.4f);
    public FloatCurve dragCurveCd = Curve(0f, 0.0005f, 0.5f, 0.5f, 1f, 1f);

    private void Awake() { if (instance == null) instance = this; }

    private static FloatCurve Curve(params float[] pairs)
    {
        var curve = new FloatCurve();
        for (int i = 0; i < pairs.Length; i += 2) curve.Add(pairs[i], pairs[i + 1]);
        return curve;
    }

    public partial class LiftingSurfaceCurve
    {
        public FloatCurve liftMachCurve = Curve(0f, 1f, 0.9f, 0.8f, 2f, 0.4f, 5f, 0.3f);
        public LiftingSurfaceCurve() { liftCurve = Curve(0f, 0f, 0.5f, 0.03f, 1f, 0f); }
    }
}

public partial class DragCubeList
{
    /// <summary>True for a part without drag cubes.</summary>
    public bool none;
    public bool None => none;
    public Vector3 WeightedCenter, WeightedSize;
    public float Area { get; set; }
    public float AreaDrag { get; set; }
    public float DragCoeff { get; set; }
    public float ExposedArea { get; set; }
    public float CrossSectionalArea { get; set; }
    public float Depth { get; set; }
    public float TaperDot { get; set; }
    public Vector3 LiftForce { get; set; }
}
