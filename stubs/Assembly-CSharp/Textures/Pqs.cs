// Stand-in for the game's terrain spheres: PQS with six root quads built by UpdateQuadsInit
// (one UpdateSubdivision call over the roots, as the game compiles it), PQ quads taken from the
// PQSCache pool that build and subdivide to the sphere's thresholds and go back to the pool when
// destroyed, PQSMod (a sphere's child mods, run per vertex and told of built and destroyed quads),
// the height map and texture atlas mods, and the surface materials.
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
    public static Color[] cacheColors;

    public partial class VertexBuildData
    {
        public double u, v;
        public Color vertColor;
    }

    /// <summary>The six cube faces: outward axis, then the face's x and y axes.</summary>
    private static readonly Vector3d[] faces = {
        new Vector3d(1, 0, 0), new Vector3d(0, 0, 1), new Vector3d(0, 1, 0),
        new Vector3d(-1, 0, 0), new Vector3d(0, 0, -1), new Vector3d(0, 1, 0),
        new Vector3d(0, 1, 0), new Vector3d(1, 0, 0), new Vector3d(0, 0, 1),
        new Vector3d(0, -1, 0), new Vector3d(1, 0, 0), new Vector3d(0, 0, -1),
        new Vector3d(0, 0, 1), new Vector3d(-1, 0, 0), new Vector3d(0, 1, 0),
        new Vector3d(0, 0, -1), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0) };

    public void CreateQuads()
    {
        quads = new PQ[6];
        for (int i = 0; i < 6; i++) {
            Vector3d normal = faces[i * 3], x = faces[i * 3 + 1], y = faces[i * 3 + 2];
            quads[i] = GetQuad(name + " root " + i, transform, normal - x - y, x * 2d, y * 2d);
        }
        quadCount = 6;
    }

    /// <summary>A quad from the pool, placed on the cube at corner with the face axes x and y.</summary>
    internal PQ GetQuad(string quadName, Transform parent, Vector3d corner, Vector3d x, Vector3d y)
    {
        PQ quad = PQSCache.Instance != null ? PQSCache.Instance.GetQuad() : new GameObject().AddComponent<PQ>();
        quad.name = quadName;
        quad.transform.SetParent(parent, false);
        quad.sphereRoot = this;
        quad.isActive = true;
        quad.cubeCorner = corner;
        quad.cubeX = x;
        quad.cubeY = y;
        return quad;
    }

    /// <summary>A quad leaves the sphere: its sub-quads first, the mods are told, and it goes back to the pool.</summary>
    internal void DestroyQuad(PQ quad)
    {
        for (int i = 0; i < 4; i++) if (quad.subNodes[i] != null) { DestroyQuad(quad.subNodes[i]); quad.subNodes[i] = null; }
        foreach (PQSMod mod in mods) if (mod != null) mod.OnQuadDestroy(quad);
        if (PQSCache.Instance != null) PQSCache.Instance.DestroyQuad(quad); else Destroy(quad.gameObject);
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
        if (quads != null) foreach (PQ quad in quads) if (quad != null) DestroyQuad(quad);
        quads = null;
        quadCount = 0;
    }

    /// <summary>The sphere's child mods are set up and told it is active, then its quads are built.</summary>
    public void EnableSphere()
    {
        isActive = true;
        SetupMods();
        foreach (PQSMod mod in mods) mod.OnSphereActive();
        UpdateQuadsInit();
    }

    public void DisableSphere()
    {
        isActive = false;
        DestroyQuads();
    }

    private void SetupMods()
    {
        mods = GetComponentsInChildren<PQSMod>(true);
        foreach (PQSMod mod in mods) {
            mod.sphere = this;
            mod.OnSetup();
        }
    }

    /// <summary>Gives a quad the sphere's surface material.</summary>
    public void AssignQuad(PQ quad)
    {
        var renderer = quad.GetComponent<MeshRenderer>() ?? quad.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = surfaceMaterial;
    }

    /// <summary>
    /// Builds one quad: each vertex of its grid runs the sphere's mods (heights, then colours) at its
    /// direction and map coordinates; the mesh takes the cache arrays, its tangents are built, the
    /// quad gets the surface material and the mods are told.
    /// </summary>
    public bool BuildQuad(PQ quad)
    {
        if (quad == null || quad.isBuilt) return false;
        int side = cacheSideVertCount;
        cacheVertCount = side * side;
        if (cacheColors == null || cacheColors.Length < cacheVertCount) cacheColors = new Color[cacheVertCount];
        Vector3d centre = (quad.cubeCorner + quad.cubeX * 0.5 + quad.cubeY * 0.5).normalized * radius;
        var data = new VertexBuildData();
        for (int i = 0; i < cacheVertCount; i++) {
            Vector3d direction = (quad.cubeCorner + quad.cubeX * ((i % side) / (side - 1d)) + quad.cubeY * ((i / side) / (side - 1d))).normalized;
            data.directionFromCenter = direction;
            data.vertHeight = radius;
            data.u = Math.Atan2(direction.z, direction.x) / (2 * Math.PI) + 0.5;
            data.v = Math.Asin(Math.Max(-1d, Math.Min(1d, direction.y))) / Math.PI + 0.5;
            data.vertColor = Color.white;
            foreach (PQSMod mod in mods) if (mod.modEnabled) mod.OnVertexBuildHeight(data);
            foreach (PQSMod mod in mods) if (mod.modEnabled) mod.OnVertexBuild(data);
            Vector3d position = direction * data.vertHeight - centre;
            cacheVerts[i] = new Vector3((float)position.x, (float)position.y, (float)position.z);
            cacheColors[i] = data.vertColor;
        }
        for (int i = 0; i < cacheVertCount; i++) {
            int x = i % side, y = i / side;
            Vector3 across = cacheVerts[Math.Min(x + 1, side - 1) + y * side] - cacheVerts[Math.Max(x - 1, 0) + y * side];
            Vector3 along = cacheVerts[x + Math.Min(y + 1, side - 1) * side] - cacheVerts[x + Math.Max(y - 1, 0) * side];
            cacheNormals[i] = Vector3.Cross(along, across).normalized;
        }
        quad.verts = (Vector3[])cacheVerts.Clone();
        quad.vertNormals = (Vector3[])cacheNormals.Clone();
        if (quad.mesh == null) quad.mesh = new Mesh { name = quad.name };
        quad.mesh.vertices = quad.verts;
        quad.mesh.normals = quad.vertNormals;
        quad.mesh.colors = (Color[])cacheColors.Clone();
        BuildTangents(quad);
        AssignQuad(quad);
        quad.isBuilt = true;
        foreach (PQSMod mod in mods) if (mod.modEnabled) mod.OnQuadBuilt(quad);
        return true;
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
    /// <summary>Where the quad lies on the sphere's unit cube: a corner and the two edge vectors.</summary>
    internal Vector3d cubeCorner, cubeX, cubeY;

    public void UpdateTargetRelativity() { }

    /// <summary>Builds the quad and subdivides it while it is near.</summary>
    public void UpdateSubdivision()
    {
        UpdateTargetRelativity();
        if (!isBuilt && sphereRoot.quadAllowBuild) sphereRoot.BuildQuad(this);
        if (!isSubdivided && subdivision < sphereRoot.maxLevel &&
                gcDist < sphereRoot.subdivisionThresholds[subdivision] * subdivideThresholdFactor) Subdivide();
        if (isSubdivided) foreach (PQ node in subNodes) if (node != null) node.UpdateSubdivision();
    }

    public void UpdateSubdivisionInit() => UpdateSubdivision();

    public void Subdivide()
    {
        for (int i = 0; i < 4; i++) {
            PQ node = sphereRoot.GetQuad(name + "." + i, transform, cubeCorner + cubeX * (i % 2 * 0.5) + cubeY * (i / 2 * 0.5), cubeX * 0.5, cubeY * 0.5);
            node.subdivision = subdivision + 1;
            node.gcDist = gcDist * 2d;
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
            sphereRoot.DestroyQuad(subNodes[i]);
            subNodes[i] = null;
        }
        isSubdivided = false;
    }
}

public partial class PQSMod : MonoBehaviour
{
    public PQS sphere;
    public bool modEnabled = true;
    public virtual void OnSetup() { }
    public virtual void OnSphereActive() { }
    public virtual void OnVertexBuildHeight(PQS.VertexBuildData data) { }
    public virtual void OnVertexBuild(PQS.VertexBuildData data) { }
    public virtual void OnQuadBuilt(PQ quad) { }
}

/// <summary>Raises each vertex by its height map's value at the vertex's map coordinates.</summary>
public partial class PQSMod_VertexHeightMap : PQSMod
{
    public MapSO heightMap;
    public double heightMapOffset, heightMapDeformity = 6000d;

    public override void OnVertexBuildHeight(PQS.VertexBuildData data)
    {
        if (heightMap != null && heightMap.IsCompiled) data.vertHeight += heightMapOffset + heightMapDeformity * heightMap.GetPixelFloat(data.u, data.v);
    }
}

/// <summary>Colours each vertex by its strongest terrain material in the body's texture atlas map (index in red, strength in green).</summary>
public partial class PQSMod_TextureAtlas : PQSMod
{
    public CBTextureAtlasSO textureAtlasMap;

    public override void OnVertexBuild(PQS.VertexBuildData data)
    {
        if (textureAtlasMap == null) return;
        CBTextureAtlasSO.CBTextureAtlasPoint point = textureAtlasMap.GetPixelCBTextureAtlasPoint(data.u, data.v);
        int strongest = 0;
        for (int i = 1; i < point.TextureAtlasStrengths.Count; i++) if (point.TextureAtlasStrengths[i] > point.TextureAtlasStrengths[strongest]) strongest = i;
        data.vertColor = new Color(point.TextureAtlasIndices[strongest] / 255f, point.TextureAtlasStrengths[strongest], 0f, 1f);
    }
}
