/*
 * Frees the vertex and normal arrays held by idle pooled PQS quads and restores them when the pool
 * hands a quad out again. Install snapshots the shared cache arrays, adds a postfix to
 * PQSCache.GetQuad, then walks the unassigned quad stack, swapping matching arrays for empty
 * placeholders and writing a one-row timing report. The postfix later spots those placeholders and
 * puts fresh copies of the snapshot back.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

public sealed partial class PqsDormantBuffers
{
    private readonly Vector3[] vertices;
    private readonly Vector3[] normals;
    private readonly Vector3[] deferredVertices = new Vector3[0];
    private readonly Vector3[] deferredNormals = new Vector3[0];

    public PqsDormantBuffers(Vector3[] vertices, Vector3[] normals)
    {
        // Cloned so that later changes to the shared cache arrays do not alter the snapshot used
        // for matching and restoring.
        this.vertices = (Vector3[])vertices.Clone();
        this.normals = (Vector3[])normals.Clone();
    }

    public int Defer(PQ quad)
    {
        int released = 0;
        if (Equal(quad.verts, vertices))
        {
            // Each Vector3 is three 4-byte floats, so 12 bytes; a 100-vertex array counts as 1200
            // bytes.
            released += quad.verts.Length * 12;
            quad.verts = deferredVertices;
        }
        if (Equal(quad.vertNormals, normals))
        {
            released += quad.vertNormals.Length * 12;
            quad.vertNormals = deferredNormals;
        }
        return released;
    }

    public void Restore(PQ quad)
    {
        // Placeholders are compared by reference, so only arrays that Defer swapped are replaced,
        // and each quad gets its own copy.
        if (ReferenceEquals(quad.verts, deferredVertices)) quad.verts = (Vector3[])vertices.Clone();
        if (ReferenceEquals(quad.vertNormals, deferredNormals)) quad.vertNormals = (Vector3[])normals.Clone();
    }
}

public static class PqsDormantFeature
{
    private const string Id = "ralnotra.research.pqs-dormant-buffers";
    private static PqsDormantBuffers buffers;

    public static string Install(string output)
    {
        MethodInfo getQuad = AccessTools.DeclaredMethod(typeof(PQSCache), "GetQuad", null, null);
        FieldInfo cache = AccessTools.DeclaredField(typeof(PQSCache), "cachePQUnassigned");
        // Gives up if the method or field is absent, the field has an unexpected type, or GetQuad
        // already has patches.
        if (getQuad == null || Harmony.GetPatchInfo(getQuad) != null || cache == null || cache.FieldType != typeof(Stack<PQ>))
            return "PQS pool unavailable or owned by another plugin";

        PQSCache instance = PQSCache.Instance;
        Vector3[] vertices = PQS.cacheVerts;
        Vector3[] normals = PQS.cacheNormals;
        if (instance == null || vertices == null || normals == null || vertices.Length == 0 || normals.Length == 0)
            return "PQS cache is not ready";

        Stack<PQ> pool = (Stack<PQ>)cache.GetValue(instance);
        if (pool == null || pool.Count == 0) return "No dormant PQS quad";

        buffers = new PqsDormantBuffers(vertices, normals);
        Harmony harmony = new Harmony(Id);
        harmony.Patch(getQuad, null, new HarmonyMethod(typeof(PqsDormantFeature), "Restore"), null, null);

        long start = Stopwatch.GetTimestamp();
        long payload = 0;
        int touched = 0;
        foreach (PQ quad in pool)
        {
            // Skips quads in any live state, so only idle pooled quads lose their arrays.
            if (quad == null || quad.isActive || quad.isBuilt || quad.isVisible || quad.isSubdivided) continue;
            int released = buffers.Defer(quad);
            if (released == 0) continue;
            touched++;
            payload += released;
        }

        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        File.WriteAllText(output, string.Format(CultureInfo.InvariantCulture,
            "pool\ttouched\tpayloadBytes\tcleanupMs\n{0}\t{1}\t{2}\t{3:F3}\n", pool.Count, touched, payload, ms));
        return "Installed";
    }

    private static void Restore(PQ __result)
    {
        // __result is the quad that GetQuad returned; a null result is passed over.
        if (!ReferenceEquals(__result, null)) buffers.Restore(__result);
    }
}
