// Stand-in for the game's terrain quad pool (PQ quads, PQS's shared vertex/normal cache arrays,
// PQSCache handing out pooled quads and taking destroyed ones back) as 038 pqs-pool reaches it: a
// pooled quad keeps its own copies of the cache arrays until it is handed out and built.
using System.Collections.Generic;
using UnityEngine;

public partial class PQ : MonoBehaviour
{
    public Vector3[] verts;
    public Vector3[] vertNormals;
    public bool isActive, isBuilt, isVisible, isSubdivided;
}

public partial class PQS : MonoBehaviour
{
    public const int cacheSideVertCount = 15;
    public static Vector3[] cacheVerts;
    public static Vector3[] cacheNormals;

    /// <summary>Builds the unit quad grid that every new quad starts from.</summary>
    public static void BuildQuadCache()
    {
        int side = cacheSideVertCount;
        cacheVerts = new Vector3[side * side];
        cacheNormals = new Vector3[side * side];
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++) {
                cacheVerts[x + y * side] = new Vector3(x / (float)(side - 1) - 0.5f, 0f, y / (float)(side - 1) - 0.5f);
                cacheNormals[x + y * side] = Vector3.up;
            }
    }
}

public partial class PQSCache : MonoBehaviour
{
    public static PQSCache Instance;
    public int startQuads = 64;
    private Stack<PQ> cachePQUnassigned = new Stack<PQ>();

    private void Awake()
    {
        Instance = this;
        if (PQS.cacheVerts == null) PQS.BuildQuadCache();
        for (int i = 0; i < startQuads; i++) cachePQUnassigned.Push(CreateQuad());
    }

    private PQ CreateQuad()
    {
        var quad = new GameObject("PQ").AddComponent<PQ>();
        quad.transform.parent = transform;
        quad.verts = (Vector3[])PQS.cacheVerts.Clone();
        quad.vertNormals = (Vector3[])PQS.cacheNormals.Clone();
        return quad;
    }

    /// <summary>A pooled quad (a new one when the pool is empty), marked active.</summary>
    public PQ GetQuad()
    {
        PQ quad = cachePQUnassigned.Count > 0 ? cachePQUnassigned.Pop() : CreateQuad();
        quad.isActive = true;
        return quad;
    }

    /// <summary>A destroyed quad goes back to the pool, unbuilt and inactive, with its arrays kept.</summary>
    public void DestroyQuad(PQ quad)
    {
        quad.isActive = quad.isBuilt = quad.isVisible = quad.isSubdivided = false;
        quad.transform.SetParent(transform, false);
        cachePQUnassigned.Push(quad);
    }
}
