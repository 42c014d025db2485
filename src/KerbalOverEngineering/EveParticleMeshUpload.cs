/*
 * Replaces a particle field's mesh construction with a chunked builder when the matching startup
 * option is on. On the main menu it finds the ParticleField type in a loaded assembly named
 * Atmosphere. Its createMesh(int) gets a Harmony prefix only if the method's IL fingerprint
 * matches, the Vertex struct is 40 bytes, and no other prefix or transpiler is present. For large
 * counts the prefix builds the mesh itself: it fills 4096-particle scratch buffers and copies each
 * chunk into vertex and 32-bit index buffers sized up front. When an environment variable is "1",
 * the first replaced call compares the builder with the original method, using the same random
 * seed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Quamevik.Menu;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace KerbalOverEngineering
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal sealed class EveParticleMeshUpload : MonoBehaviour
    {
        /// <summary>
        /// Per chunk the scratch buffers hold 4096 * 4 = 16384 vertices and 4096 * 6 = 24576
        /// indices.
        /// </summary>
        private const int MinimumParticles = 65536, ChunkParticles = 4096;
        private const string MeshContract = "07530B0F31AADE4EA923E434C5143D02D531F1A18B152EB810D8DC932D68DBA6";
        /// <summary>
        /// The variable is read once; only the exact value "1" turns verification on.
        /// </summary>
        private static readonly bool VerifyMesh = Environment.GetEnvironmentVariable("RALNOTRA_VERIFY_EVE_PARTICLE_MESH") == "1";
        /// <summary>
        /// A single stream of 3 + 3 + 2 + 2 floats, 40 bytes per vertex, in the same order as the
        /// Vertex fields.
        /// </summary>
        private static readonly VertexAttributeDescriptor[] Layout = {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 2)
        };
        /// <summary>
        /// Kept so that Verify can invoke the method; that call passes through the prefix again.
        /// </summary>
        private static MethodInfo original;
        /// <summary>
        /// verifying makes the prefix hand re-entrant calls to the original method; verified limits
        /// the comparison to the first replaced call.
        /// </summary>
        private static bool verifying, verified;

        /// <summary>
        /// The fields must stay in Layout order (Position, Normal, TexCoord0, TexCoord1), because
        /// chunks are copied as raw bytes.
        /// </summary>
        internal struct Vertex
        {
            internal Vector3 Position, Normal;
            internal Vector2 Corner, Noise;
        }

        private void Awake()
        {
            if (StartupOptions.Enabled("eve-target-lifetime"))
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => assembly.GetName().Name == "Atmosphere")
                    .Select(assembly => assembly.GetType("Atmosphere.ParticleField", false))
                    .FirstOrDefault(item => item != null);
                if (type != null) Install(type);
            }
            // Runs whether or not anything was installed, so the component does not stay alive.
            Destroy(this);
        }

        private static void Install(Type type)
        {
            var method = AccessTools.DeclaredMethod(type, "createMesh", new[] { typeof(int) });
            // If any check fails, the method is left unpatched without a log message.
            if (method == null || method.IsStatic || method.ReturnType != typeof(Mesh) ||
                !MethodContract.Matches(method, MeshContract) ||
                UnsafeUtility.SizeOf<Vertex>() != 40) return;
            var patch = Harmony.GetPatchInfo(method);
            // Existing postfixes do not block the install; prefixes or transpilers from elsewhere
            // do.
            if (patch != null && (patch.Prefixes.Count > 0 || patch.Transpilers.Count > 0)) return;
            var harmony = new Harmony("ralnotra.eve.particle-mesh-upload");
            try
            {
                original = method;
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(EveParticleMeshUpload), nameof(BuildMesh)));
                Debug.Log("[RALNOTRA EVE Particles] Chunked mesh upload installed.");
            }
            catch (Exception exception)
            {
                // Removes only patches under this Harmony id.
                harmony.UnpatchAll(harmony.Id);
                Debug.LogWarning("[RALNOTRA EVE Particles] Chunked upload unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Harmony prefix: __0 is the particle count. Returning false skips the original and
        /// returns __result; returning true runs the original.
        /// </summary>
        private static bool BuildMesh(object __instance, int __0, ref Mesh __result)
        {
            // The upper bound keeps count * 6 within int: 357913941 * 6 = 2147483646, while one
            // more particle overflows.
            if (verifying || __0 < MinimumParticles || __0 > 357913941 ||
                !SystemInfo.supports32bitsIndexBuffer) return true;
            if (VerifyMesh && !verified) { Verify(__instance); verified = true; }
            __result = Create(__0);
            if (VerifyMesh) Debug.Log("[RALNOTRA EVE Particles] Uploaded " + __0 + " particles in chunks.");
            return false;
        }

        private static unsafe Mesh Create(int count)
        {
            // For example, 65536 particles need 262144 vertices and 393216 indices.
            int vertices = count * 4, indices = count * 6;
            var mesh = new Mesh();
            try
            {
                mesh.SetVertexBufferParams(vertices, Layout);
                mesh.SetIndexBufferParams(indices, IndexFormat.UInt32);
                // The scratch memory is uninitialized because every slot a chunk uploads is
                // written first.
                using (var vertexBuffer = new NativeArray<Vertex>(ChunkParticles * 4, Allocator.Persistent,
                    NativeArrayOptions.UninitializedMemory))
                using (var indexBuffer = new NativeArray<int>(ChunkParticles * 6, Allocator.Persistent,
                    NativeArrayOptions.UninitializedMemory))
                {
                    var rawVertices = (Vertex*)NativeArrayUnsafeUtility.GetUnsafePtr(vertexBuffer);
                    var rawIndices = (int*)NativeArrayUnsafeUtility.GetUnsafePtr(indexBuffer);
                    for (int first = 0; first < count; first += ChunkParticles)
                    {
                        // The last chunk may be partial: 65537 particles give 16 full chunks and
                        // one chunk of 1 particle.
                        int chunkCount = Math.Min(ChunkParticles, count - first);
                        for (int i = 0; i < chunkCount; i++)
                        {
                            // Per particle, Random.Range is called for position x, y, z, then
                            // normal x, y, z, then noise x, y. Verify compares the random state
                            // afterwards, so the count and order of these calls matter.
                            var position = 0.5f * new Vector3(UnityEngine.Random.Range(-1f, 1f),
                                UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
                            var normal = new Vector3(UnityEngine.Random.Range(-1f, 1f),
                                UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
                            var noise = new Vector2(UnityEngine.Random.Range(0f, 1f),
                                UnityEngine.Random.Range(0f, 1f));
                            // Entries go to the chunk-local slot i, but the indices carry the
                            // global vertex number (first + i) * 4.
                            FillQuad(rawVertices + i * 4, rawIndices + i * 6, (first + i) * 4,
                                position, normal, noise);
                        }
                        // Each chunk is copied from scratch offset 0 into its own range of the
                        // mesh buffers; bounds are computed once at the end instead.
                        mesh.SetVertexBufferData(vertexBuffer, 0, first * 4, chunkCount * 4,
                            0, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                        mesh.SetIndexBufferData(indexBuffer, 0, first * 6, chunkCount * 6,
                            MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                    }
                }
                mesh.subMeshCount = 1;
                // One submesh covers all indices, with the descriptor's default triangle topology.
                mesh.SetSubMesh(0, new SubMeshDescriptor(0, indices), MeshUpdateFlags.Default);
                mesh.RecalculateBounds();
                return mesh;
            }
            catch { UnityEngine.Object.Destroy(mesh); throw; }
        }

        /// <summary>
        /// Writes corners (-1,-1), (1,-1), (1,1) and (-1,1) with shared data, plus triangles 0-1-2
        /// and 3-0-2; for start 8 the indices are 8, 9, 10, 11, 8, 10.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static unsafe void FillQuad(Vertex* vertices, int* indices, int start, Vector3 position,
            Vector3 normal, Vector2 noise)
        {
            var vertex = new Vertex { Position = position, Normal = normal, Noise = noise };
            vertex.Corner = new Vector2(-1f, -1f); *vertices = vertex;
            vertex.Corner = new Vector2(1f, -1f); vertices[1] = vertex;
            vertex.Corner = new Vector2(1f, 1f); vertices[2] = vertex;
            vertex.Corner = new Vector2(-1f, 1f); vertices[3] = vertex;
            indices[0] = start; indices[1] = start + 1; indices[2] = start + 2;
            indices[3] = start + 3; indices[4] = start; indices[5] = start + 2;
        }

        /// <summary>
        /// Builds the same count with the original method and with Create, each from seed 13643. It
        /// throws if the random state, index format, bounds, vertex data, indices or submesh
        /// differ. The caller's random state and the verifying flag are restored even on failure.
        /// </summary>
        private static void Verify(object owner)
        {
            verifying = true;
            var state = UnityEngine.Random.state;
            Mesh expected = null, actual = null;
            try
            {
                UnityEngine.Random.InitState(13643);
                // 16385 = 4 * 4096 + 1 crosses chunk boundaries and ends in a one-particle chunk.
                expected = (Mesh)original.Invoke(owner, new object[] { 16385 });
                var expectedState = UnityEngine.Random.state;
                UnityEngine.Random.InitState(13643);
                actual = Create(16385);
                // Strides are the element sizes: 12 bytes for Vector3, 8 for Vector2 and 4 for
                // int.
                if (!UnityEngine.Random.state.Equals(expectedState) ||
                    expected.indexFormat != actual.indexFormat ||
                    expected.subMeshCount != actual.subMeshCount ||
                    !expected.bounds.Equals(actual.bounds) ||
                    !EqualBytes(expected.vertices, actual.vertices, 12) ||
                    !EqualBytes(expected.normals, actual.normals, 12) ||
                    !EqualBytes(expected.uv, actual.uv, 8) ||
                    !EqualBytes(expected.uv2, actual.uv2, 8) ||
                    !EqualBytes(expected.triangles, actual.triangles, 4))
                    throw new InvalidOperationException("EVE particle mesh differs from the reference.");
                var expectedSubMesh = expected.GetSubMesh(0);
                var actualSubMesh = actual.GetSubMesh(0);
                if (expectedSubMesh.firstVertex != actualSubMesh.firstVertex ||
                    expectedSubMesh.vertexCount != actualSubMesh.vertexCount ||
                    expectedSubMesh.topology != actualSubMesh.topology ||
                    !expectedSubMesh.bounds.Equals(actualSubMesh.bounds))
                    throw new InvalidOperationException("EVE particle submesh differs from the reference.");
                Debug.Log("[RALNOTRA EVE Particles] Verified vertex bytes, index bytes, bounds and random state.");
            }
            finally
            {
                if (actual != null) UnityEngine.Object.Destroy(actual);
                if (expected != null) UnityEngine.Object.Destroy(expected);
                UnityEngine.Random.state = state;
                verifying = false;
            }
        }

        /// <summary>
        /// Compares Length * stride bytes of two pinned arrays, so stride must equal the element
        /// size; arrays of different lengths are unequal.
        /// </summary>
        private static unsafe bool EqualBytes(Array expected, Array actual, int stride)
        {
            if (expected.Length != actual.Length) return false;
            var first = GCHandle.Alloc(expected, GCHandleType.Pinned);
            try
            {
                var second = GCHandle.Alloc(actual, GCHandleType.Pinned);
                try
                {
                    return UnsafeUtility.MemCmp(first.AddrOfPinnedObject().ToPointer(),
                        second.AddrOfPinnedObject().ToPointer(), expected.LongLength * stride) == 0;
                }
                finally { second.Free(); }
            }
            finally { first.Free(); }
        }
    }
}
