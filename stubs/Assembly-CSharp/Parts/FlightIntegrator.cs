// Stand-in for the game's FlightIntegrator (a vessel module): the per-part force integration and
// body lift application, and the Part force, torque and aero state they use. ModuleEngines is
// declared for the engine add-ons.
using UnityEngine;

public partial class VesselModule : MonoBehaviour { }

public partial class FlightIntegrator : VesselModule
{
    /// <summary>Hands the part's accumulated force and torque to its rigidbody, then its children's.</summary>
    public void Integrate(Part part)
    {
        if (part.rb != null)
        {
            part.rb.AddForce(part.force);
            part.rb.AddTorque(part.torque);
        }
        part.force = Vector3d.zero;
        part.torque = Vector3d.zero;
        for (int i = 0; i < part.children.Count; i++) Integrate(part.children[i]);
    }

    /// <summary>Body lift of the part, kept square to its drag direction, applied to rb.</summary>
    [StandIn.StandInShape("dup-pop:op_UnaryNegation")]
    public void ApplyAeroLift(Part part, Rigidbody rb, ForceMode mode)
    {
        float scalar = part.bodyLiftScalar;
        Vector3 lift = part.bodyLiftDirection * scalar;
        lift = Vector3.ProjectOnPlane(lift, -part.dragVectorDir);
        part.bodyLiftForce = lift;
        if (scalar != 0f && rb != null) rb.AddForce(lift, mode);
    }
}

public partial class Part
{
    public Vector3d force;
    public Vector3d torque;
    /// <summary>Unit direction of the flow's drag on the part, and the direction and force of its body lift.</summary>
    public Vector3 dragVectorDir;
    public Vector3 bodyLiftDirection;
    public Vector3 bodyLiftForce;
}

public partial class ModuleEngines : PartModule
{
}
