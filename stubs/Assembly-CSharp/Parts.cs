// Stand-in for the game's vessel and part model (Vessel, Part, PartModule): the fields and
// methods the plug-ins reach; areas add theirs in their own partial files.
using System.Collections.Generic;
using UnityEngine;

public partial class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public string vesselName = "Vessel";
    public bool loaded = true;
}

public partial class Part : MonoBehaviour
{
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public string partName = "part";
    public Rigidbody rb;
    public Vector3 CoMOffset;
    public float mass;
    public float dragScalar;
    public float bodyLiftScalar;
    public List<PartModule> Modules = new List<PartModule>();
}

public partial class PartModule : MonoBehaviour
{
    public Part part;
    public string moduleName;
    public Vessel vessel => part != null ? part.vessel : null;
}
