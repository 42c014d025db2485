// Stand-in for the game's terrain spheres: PQS with six root quads built by UpdateQuadsInit
// (one UpdateSubdivision call over the roots, as the game compiles it), PQ quads that subdivide
// to the sphere's thresholds, PQSMod, and the surface materials.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PQS : MonoBehaviour
{
    public PQ[] quads;
    public int quadCount;
    public int minLevel = 1, maxLevel = 6;
    public double[] subdivisionThresholds = { 1e9, 5e5, 2.5e5, 1.2e5, 6e4, 3e4, 1.5e4 };
    public double[] collapseThresholds = { 1e9, 6e5, 3e5, 1.5e5, 7e4, 3.5e4, 1.8e4 };
    public bool isThinking;
    public bool quadAllowBuild = true;
    public bool isActive;
    public double radius = 600000d, radiusMax = 606000d;
    public Color mapOceanColor;
    public Material surfaceMaterial, fallbackMaterial, lowQualitySurfaceMaterial, mediumQualitySurfaceMaterial,
        highQualitySurfaceMaterial, ultraQualitySurfaceMaterial;

    public void CreateQuads()
    {
        quads = new PQ[6];
        for (int i = 0; i < 6; i++) {
            var quad = new GameObject(name + " root " + i).AddComponent<PQ>();
            quad.transform.SetParent(transform, false);
            quad.sphereRoot = this;
            quad.isActive = true;
            quads[i] = quad;
        }
        quadCount = 6;
    }

    public void UpdateQuadsInit()
    {
        if (quads == null) CreateQuads();
        isThinking = true;
        foreach (PQ quad in quads) quad.UpdateSubdivision();
        isThinking = false;
    }

    public void UpdateQuads()
    {
        if (quads == null) return;
        for (int i = 0; i < quads.Length; i++) quads[i].UpdateSubdivision();
    }

    private void Update() { if (isActive && quads != null) UpdateQuads(); }

    /// <summary>Called by ResetSphere: the sphere's quads are destroyed.</summary>
    private void DestroyQuads()
    {
        if (quads != null) foreach (PQ quad in quads) if (quad != null) Destroy(quad.gameObject);
        quads = null;
        quadCount = 0;
    }

    public void EnableSphere()
    {
        isActive = true;
        UpdateQuadsInit();
    }

    /// <summary>Gives a quad the sphere's surface material.</summary>
    public void AssignQuad(PQ quad)
    {
        var renderer = quad.GetComponent<MeshRenderer>() ?? quad.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = surfaceMaterial;
    }
}

public partial class PQ : MonoBehaviour
{
    public delegate void QuadDelegate(PQ quad);
    public PQS sphereRoot;
    public PQ[] subNodes = new PQ[4];
    public int subdivision;
    public double gcDist = 1e6;
    public double subdivideThresholdFactor = 1d;
    public QuadDelegate onUpdate;

    public void UpdateTargetRelativity() { }

    /// <summary>Builds the quad (gives it the sphere's material) and subdivides it while it is near.</summary>
    public void UpdateSubdivision()
    {
        UpdateTargetRelativity();
        if (!isBuilt && sphereRoot.quadAllowBuild) { sphereRoot.AssignQuad(this); isBuilt = true; }
        if (!isSubdivided && subdivision < sphereRoot.maxLevel &&
                gcDist < sphereRoot.subdivisionThresholds[subdivision] * subdivideThresholdFactor) Subdivide();
        if (isSubdivided) foreach (PQ node in subNodes) if (node != null) node.UpdateSubdivision();
    }

    public void UpdateSubdivisionInit() => UpdateSubdivision();

    public void Subdivide()
    {
        for (int i = 0; i < 4; i++) {
            var node = new GameObject(name + "." + i).AddComponent<PQ>();
            node.transform.SetParent(transform, false);
            node.sphereRoot = sphereRoot;
            node.subdivision = subdivision + 1;
            node.gcDist = gcDist * 2d;
            node.isActive = true;
            subNodes[i] = node;
        }
        isSubdivided = true;
        sphereRoot.quadCount += 4;
    }

    public void Collapse()
    {
        for (int i = 0; i < 4; i++) {
            if (subNodes[i] == null) continue;
            sphereRoot.quadCount--;
            Destroy(subNodes[i].gameObject);
            subNodes[i] = null;
        }
        isSubdivided = false;
    }
}

public partial class PQSMod : MonoBehaviour
{
    public PQS sphere;
    public bool modEnabled = true;
    public virtual void OnQuadBuilt(PQ quad) { }
}
