// Stand-in for Unity's advanced Mesh API (vertex/index buffer layouts, chunked buffer uploads,
// submeshes), UnityEngine.Random (seeded xorshift128, its state copyable) and UnsafeUtility.
// Buffer uploads decode the raw vertex layout into the mesh's attribute arrays.
using System;
using System.Linq;
using UnityEngine.Rendering;
using Unity.Collections;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial class Mesh : Object
    {
        private VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0];
        private SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[1];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount { get => subMeshes.Length; set => Array.Resize(ref subMeshes, value); }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            layout = (VertexAttributeDescriptor[])attributes.Clone();
            vertices = new Vector3[vertexCount]; normals = new Vector3[vertexCount];
            uv = new Vector2[vertexCount]; uv2 = new Vector2[vertexCount];
        }
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; triangles = new int[indexCount]; }

        public unsafe void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : unmanaged
        {
            byte* source = (byte*)data.buffer + dataStart * sizeof(T);
            for (int v = 0; v < count; v++, source += sizeof(T)) {
                // Every attribute is read as 32-bit floats, and the pointer advances by that many
                // floats whatever the declared format. Unity keeps the bytes in the layout's
                // format, so Float16 or UNorm8 attributes decode wrongly here. The stream argument
                // is ignored, and Tangent and Color data are skipped rather than stored.
                float* at = (float*)source;
                foreach (VertexAttributeDescriptor attribute in layout) {
                    int i = meshBufferStart + v;
                    switch (attribute.attribute) {
                    case VertexAttribute.Position: vertices[i] = new Vector3(at[0], at[1], at[2]); break;
                    case VertexAttribute.Normal: normals[i] = new Vector3(at[0], at[1], at[2]); break;
                    case VertexAttribute.TexCoord0: uv[i] = new Vector2(at[0], at[1]); break;
                    case VertexAttribute.TexCoord1: uv2[i] = new Vector2(at[0], at[1]); break;
                    }
                    at += attribute.dimension;
                }
            }
        }
        public unsafe void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : unmanaged
        {
            int[] indices = triangles;
            // Indices are read as 32-bit ints even when indexFormat is UInt16, which Unity would
            // read as 16-bit values.
            for (int i = 0; i < count; i++) indices[meshBufferStart + i] = ((int*)data.buffer)[dataStart + i];
            triangles = indices;
        }
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // Bounds, firstVertex and vertexCount are always recomputed from the indices, and the
            // flags argument is ignored. Unity keeps the caller's values when
            // DontRecalculateBounds is set.
            int[] used = triangles.Skip(desc.indexStart).Take(desc.indexCount).ToArray();
            desc.firstVertex = used.Length == 0 ? 0 : used.Min();
            desc.vertexCount = used.Length == 0 ? 0 : used.Max() - desc.firstVertex + 1;
            var box = new Bounds(used.Length == 0 ? Vector3.zero : vertices[used[0]], Vector3.zero);
            foreach (int i in used) box.Encapsulate(vertices[i]);
            desc.bounds = box;
            subMeshes[index] = desc;
        }
        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];
    }

    public static partial class SystemInfo
    {
        // Direct3D 11 has 32-bit index buffers.
        public static bool supports32bitsIndexBuffer => true;
    }

    public static partial class Random
    {
        public partial struct State { internal uint s0, s1, s2, s3; }
        private static State current = Seed(0);
        public static State state { get => current; set => current = value; }

        public static void InitState(int seed) => current = Seed((uint)seed);
        private static State Seed(uint seed)
        {
            // Each word follows from the last by the 32-bit Mersenne Twister initialisation step.
            var s = new State { s0 = seed };
            s.s1 = s.s0 * 1812433253u + 1u; s.s2 = s.s1 * 1812433253u + 1u; s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }
        private static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1; current.s1 = current.s2; current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float min, float max) => min + (max - min) * value;
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public partial struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; }
    }

    public partial struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) : this()
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
    }
}

namespace Unity.Collections
{
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public unsafe partial struct NativeArray<T>
    {
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options) : this(length, allocator) { }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe partial class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        public static int MemCmp(void* ptr1, void* ptr2, long size) =>
            new ReadOnlySpan<byte>(ptr1, checked((int)size)).SequenceCompareTo(new ReadOnlySpan<byte>(ptr2, checked((int)size)));
    }
}
