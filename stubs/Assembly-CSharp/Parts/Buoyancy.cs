// Stand-in for the game's PartBuoyancy: each physics step it places the part's centres of
// buoyancy and displacement in world space from the part transform's pose.
using UnityEngine;

public partial class Part
{
    public Transform partTransform;
    /// <summary>
    /// Part-local centre of buoyancy relative to the centre of mass (CoMOffset), and centre of
    /// displacement relative to the centre of buoyancy.
    /// </summary>
    public Vector3 CenterOfBuoyancy;
    public Vector3 CenterOfDisplacement;
}

public partial class PartBuoyancy : MonoBehaviour
{
    public Part part;
    public Vector3 centerOfBuoyancy;
    public Vector3 centerOfDisplacement;

    private void FixedUpdate()
    {
        if (part == null || part.partTransform == null) return;
        centerOfBuoyancy = part.partTransform.position + part.partTransform.rotation * (part.CoMOffset + part.CenterOfBuoyancy);
        centerOfDisplacement = part.partTransform.position + part.partTransform.rotation * (part.CoMOffset + part.CenterOfBuoyancy + part.CenterOfDisplacement);
    }
}
