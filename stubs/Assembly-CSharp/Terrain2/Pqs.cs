// Stand-in for the game's terrain sphere members that the stock PQS add-ons reach: the sphere's
// update and reset coroutines (started from an IEnumerator, stopped by name, as the game does; the
// sphere starts when flight is ready and resets when flight is left), tangent building over a
// quad's mesh normals, the vertex build data and the Voronoi crater mod.
using System;
using System.Collections;
using UnityEngine;

public partial class PQS : MonoBehaviour
{
    public static int cacheVertCount;
    public static Vector4[] cacheTangents = new Vector4[0];
    public bool sphereStarted;
    /// <summary>Frames run by UpdateSphere routines, summed over every routine of this sphere.</summary>
    public int sphereUpdateFrames;

    public partial class VertexBuildData
    {
        public Vector3d directionFromCenter;
        public double vertHeight;
    }

    private void Awake()
    {
        GameEvents.onFlightReady.Add(ForceStart);
        GameEvents.onGameSceneLoadRequested.Add(LeaveScene);
    }

    private void LeaveScene(GameScenes next)
    {
        if (HighLogic.LoadedSceneIsFlight) ResetSphere();
    }

    public void StartSphere(bool force)
    {
        if (sphereStarted && !force) return;
        sphereStarted = true;
        StartCoroutine(UpdateSphere());
    }

    private IEnumerator UpdateSphere()
    {
        while (true) {
            sphereUpdateFrames++;
            yield return null;
        }
    }

    public void ResetAndWait()
    {
        StartCoroutine(ResetAndWaitCoroutine());
    }

    private IEnumerator ResetAndWaitCoroutine()
    {
        sphereStarted = false;
        yield return null;
        StartSphere(false);
    }

    public void ResetSphere()
    {
        StopCoroutine("UpdateSphere");
        StopCoroutine("ResetAndWaitCoroutine");
        sphereStarted = false;
        DestroyQuads();
    }

    public void ForceStart()
    {
        StopCoroutine("UpdateSphere");
        StartSphere(true);
    }

    private void OnDestroy()
    {
        sphereStarted = false;
        GameEvents.onFlightReady.Remove(ForceStart);
        GameEvents.onGameSceneLoadRequested.Remove(LeaveScene);
    }

    /// <summary>
    /// One tangent a vertex, orthonormal to the quad's mesh normal, with the handedness in w;
    /// the mesh normals are read for every vertex.
    /// </summary>
    public static void BuildTangents(PQ quad)
    {
        if (cacheTangents.Length < cacheVertCount) cacheTangents = new Vector4[cacheVertCount];
        for (int i = 0; i < cacheVertCount; i++) {
            Vector3 normal = quad.mesh.normals[i];
            Vector3 binormal = Vector3.zero;
            binormal.z = 1f;
            Vector3 tangent = Vector3.Cross(binormal, normal);
            Vector3.OrthoNormalize(ref normal, ref tangent);
            cacheTangents[i].x = tangent.x;
            cacheTangents[i].y = tangent.y;
            cacheTangents[i].z = tangent.z;
            cacheTangents[i].w = Vector3.Dot(Vector3.Cross(normal, tangent), binormal) < 0f ? -1f : 1f;
        }
        quad.mesh.tangents = cacheTangents;
    }
}

public partial class PQ : MonoBehaviour
{
    public Mesh mesh;
}

public partial class PQSMod : MonoBehaviour { }

public partial class PQSMod_VoronoiCraters : PQSMod
{
    public double deformation = 200.0;
    public double voronoiFrequency = 47.0;
    public double voronoiDisplacement = 0.125;
    public int voronoiSeed;
    private LibNoise.Voronoi voronoi;

    public override void OnSetup()
    {
        voronoi = new LibNoise.Voronoi(voronoiFrequency, voronoiDisplacement, voronoiSeed, true);
    }

    /// <summary>Lowers the vertex into a crater bowl where the cell distance value is below zero.</summary>
    public override void OnVertexBuildHeight(PQS.VertexBuildData data)
    {
        double cell = voronoi.GetValue(data.directionFromCenter.x, data.directionFromCenter.y, data.directionFromCenter.z);
        data.vertHeight -= deformation * Math.Max(0.0, -cell);
    }
}
