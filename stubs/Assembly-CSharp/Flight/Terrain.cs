// Stand-in for the game's PQS quads and the quad mesh collider mod: a quad's collider is made
// dormant (disabled, mesh and material dropped) when the quad is destroyed, and kept.
using UnityEngine;

public partial class PQ : MonoBehaviour
{
    public MeshCollider meshCollider;
}

public partial class PQSMod : MonoBehaviour
{
    public virtual void OnQuadDestroy(PQ quad) { }
}

public partial class PQSMod_QuadMeshColliders : PQSMod
{
    public override void OnQuadDestroy(PQ quad)
    {
        if (quad.meshCollider == null) return;
        quad.meshCollider.enabled = false;
        quad.meshCollider.sharedMesh = null;
        quad.meshCollider.sharedMaterial = null;
    }
}
