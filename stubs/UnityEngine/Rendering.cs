// Stand-in for Unity's rendering and physics objects (Material, Shader, Renderer, Mesh, Camera,
// RenderTexture, Light, Collider, Rigidbody, CommandBuffer) and Unity.Collections' NativeArray:
// they hold their state in managed memory; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static int PropertyToID(string name)
        {
            lock (ids) {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
        internal static string NameOf(int id) { lock (ids) return ids.FirstOrDefault(p => p.Value == id).Key; }
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }
        public int renderQueue { get; set; } = 2000;
        public bool isSupported => true;
        /// <summary>
        /// Unlike Unity, which turns on a global shader keyword, this stub does nothing, so
        /// Material.IsKeywordEnabled never sees keywords set here.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public partial class Material : Object
    {
        internal readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int? queue;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<int, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
            queue = source.queue;
        }
        public Shader shader { get; set; }
        /// <summary>
        /// Unity treats a set value of -1 as "use the shader's queue"; this stub stores -1 and
        /// returns it.
        /// </summary>
        public int renderQueue { get => queue ?? shader?.renderQueue ?? 2000; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); keywords.UnionWith(value); } }
        public bool HasProperty(string name) => properties.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => properties.ContainsKey(id);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => properties[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => properties.TryGetValue(id, out object v) ? v as Texture : null;
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => properties[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => properties.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => properties[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => properties[id] = value;
        public Vector4 GetVector(string name) => properties.TryGetValue(Shader.PropertyToID(name), out object v) && v is Vector4 f ? f : Vector4.zero;
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => properties[id] = value;
        public Color GetColor(string name) => properties.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color c ? c : Color.white;
        public void SetMatrix(string name, Matrix4x4 value) => properties[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int id, Matrix4x4 value) => properties[id] = value;
        public void SetBuffer(string name, ComputeBuffer value) => properties[Shader.PropertyToID(name)] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        /// <summary>
        /// Unity lists every texture property the shader declares; this stub lists only ids already
        /// set on this material with a texture or null.
        /// </summary>
        public void GetTexturePropertyNameIDs(List<int> outNames)
        {
            outNames.Clear();
            outNames.AddRange(properties.Where(p => p.Value is Texture || p.Value == null).Select(p => p.Key));
        }
        public string[] GetTexturePropertyNames() =>
            properties.Where(p => p.Value is Texture || p.Value == null).Select(p => Shader.NameOf(p.Key)).ToArray();
        public void CopyPropertiesFromMaterial(Material other) { foreach (var p in other.properties) properties[p.Key] = p.Value; }
    }

    public partial class ComputeBuffer : IDisposable
    {
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => !released;
        private bool released;
        public void Release() => released = true;
        public void Dispose() => Release();
        /// <summary>
        /// The data is ignored, unlike Unity, which uploads it to the buffer.
        /// </summary>
        public void SetData(Array data) { }
    }

    public partial struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public partial class Renderer : Component
    {
        private Material[] materials_ = new Material[0];
        private bool instanced;
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Unity reports true only when some camera renders the renderer; this stub only checks
        /// that it is enabled and its object is active.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => materials_.FirstOrDefault(); set => materials_ = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = (Material[])value.Clone(); }
        /// <summary>As in Unity, reading material clones the shared materials once per renderer.</summary>
        public Material material { get => materials.FirstOrDefault(); set => materials_ = new[] { value }; }
        public Material[] materials {
            get {
                if (!instanced) {
                    materials_ = materials_.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])materials_.Clone();
            }
            set { materials_ = (Material[])value.Clone(); instanced = true; }
        }
        public int sortingOrder { get; set; }
        public bool shadowCastingMode_ { get; set; }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter gives this filter its own copy of the shared mesh; this stub returns
        /// the shared mesh itself.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        /// <summary>
        /// Unity's Clear removes all vertex data, but this stub keeps colors.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0]; triangles = new int[0]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Empty body: normals stay as they were, whereas Unity recomputes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, RFloat = 14, RGHalf = 13, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public int volumeDepth { get; set; }
        public Rendering.TextureDimension dimension { get; set; } = Rendering.TextureDimension.Tex2D;
        private bool created;
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public bool IsCreated() => created;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Unity reuses pooled textures; this stub always makes a new one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        private readonly Dictionary<CameraEvent, List<Rendering.CommandBuffer>> buffers = new Dictionary<CameraEvent, List<Rendering.CommandBuffer>>();
        /// <summary>
        /// Unity gives null when no enabled camera is tagged MainCamera; this stub then falls back
        /// to the first enabled camera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera") ?? allCameras.FirstOrDefault();
        public static Camera current { get; internal set; }
        public static Camera[] allCameras => Player.Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Unity uses the size of targetTexture when one is set; this stub always reports the
        /// screen size.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public RenderTexture targetTexture { get; set; }
        public Matrix4x4 worldToCameraMatrix => transform.worldToLocalMatrix;
        /// <summary>
        /// Unity derives the default projection from the field of view and clip planes; here it
        /// stays at identity unless set.
        /// </summary>
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;
        public void AddCommandBuffer(CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new List<Rendering.CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }
        public Rendering.CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list.ToArray() : new Rendering.CommandBuffer[0];
        public int commandBufferCount => buffers.Values.Sum(l => l.Count);
        /// <summary>
        /// Nothing is drawn, and the static camera callbacks are never invoked by this stub.
        /// </summary>
        public void Render() { }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Directional;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }
    public enum LightShadows { None, Hard, Soft }

    public static partial class QualitySettings
    {
        public static int masterTextureLimit { get; set; }
        public static int antiAliasing { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public bool isTrigger { get; set; }
        public Bounds bounds { get; set; }
    }
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }
    public partial class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public partial class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public partial class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>Forces and torques applied since the last ClearForces, for a run to read.</summary>
        public Vector3 AccumulatedForce { get; private set; }
        public Vector3 AccumulatedTorque { get; private set; }
        public void ClearForces() { AccumulatedForce = Vector3.zero; AccumulatedTorque = Vector3.zero; }
        public void AddForce(Vector3 force) => AccumulatedForce += force;
        /// <summary>
        /// Unity applies Acceleration, Impulse and VelocityChange straight to the velocity; this
        /// stub only adds to AccumulatedForce, scaling by mass for Acceleration alone, so a 2 kg
        /// body given (0,1,0) as Acceleration adds (0,2,0).
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => AccumulatedForce += mode == ForceMode.Acceleration ? force * mass : force;
        public void AddTorque(Vector3 torque) => AccumulatedTorque += torque;
        /// <summary>
        /// The mode is ignored: every torque is added as given.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => AccumulatedTorque += torque;
        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
            AccumulatedForce += force;
            AccumulatedTorque += Vector3.Cross(position - worldCenterOfMass, force);
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForceAtPosition(force, position);
        public void AddRelativeForce(Vector3 force) => AccumulatedForce += transform.TransformDirection(force);
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        public void WakeUp() { }
        public void Sleep() { }
        /// <summary>
        /// Always false, unlike Unity, where resting bodies fall asleep.
        /// </summary>
        public bool IsSleeping() => false;
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public partial class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        /// <summary>
        /// A fixed 16 bytes per recorded command, not a size Unity would report.
        /// </summary>
        public int sizeInBytes => commands.Count * 16;
        internal readonly List<string> commands = new List<string>();
        public bool Disposed { get; private set; }
        public void Clear() => commands.Clear();
        public void Release() { Disposed = true; commands.Clear(); }
        public void Dispose() => Release();
        public void Blit(Texture source, RenderTargetIdentifier dest) => commands.Add("Blit");
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => commands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => commands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => commands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) => commands.Add("Blit");
        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add("SetRenderTarget");
        public void DrawRenderer(Renderer renderer, Material material) => commands.Add("DrawRenderer");
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => commands.Add("DrawRenderer");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => commands.Add("DrawMesh");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => commands.Add("DrawMesh");
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture");
        public void SetGlobalFloat(string name, float value) => commands.Add("SetGlobalFloat");
    }

    public partial struct RenderTargetIdentifier
    {
        internal object target;
        public RenderTargetIdentifier(Texture texture) { target = texture; }
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { target = type; }
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
    }

    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2, Depth = 3, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13, Reflections = 14 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8_SRGB = 1, R8_UNorm = 5, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101, R_BC4_UNorm = 102, RG_BC5_UNorm = 104, RGBA_BC7_SRGB = 108, RGBA_BC7_UNorm = 109 }
    public static partial class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().Contains("SRGB");
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>Native memory owned by a texture or allocated here; unmanaged as in Unity.</summary>
    public unsafe partial struct NativeArray<T> : IDisposable where T : unmanaged
    {
        internal void* buffer;
        internal int length;
        internal bool owned;
        public NativeArray(int length, Allocator allocator)
        {
            buffer = (void*)Marshal.AllocHGlobal(Math.Max(1, length * sizeof(T)));
            new Span<byte>(buffer, length * sizeof(T)).Clear();
            this.length = length;
            owned = true;
        }
        public int Length => length;
        public bool IsCreated => buffer != null;
        /// <summary>
        /// No bounds check, unlike Unity's safety checks, which throw on an index outside 0 to
        /// Length - 1.
        /// </summary>
        public T this[int index] { get => ((T*)buffer)[index]; set => ((T*)buffer)[index] = value; }
        public T[] ToArray() => new Span<T>(buffer, length).ToArray();
        public void Dispose() { if (owned && buffer != null) Marshal.FreeHGlobal((IntPtr)buffer); buffer = null; }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe partial class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(NativeArray<T> array) where T : unmanaged => array.buffer;
        public static void* GetUnsafeReadOnlyPtr<T>(NativeArray<T> array) where T : unmanaged => array.buffer;
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : unmanaged =>
            new NativeArray<T> { buffer = dataPointer, length = length };
    }
}

namespace UnityEngine
{
    /// <summary>Native render-event calls are recorded, not run.</summary>
    public static partial class GL
    {
        public static int PluginEvents { get; private set; }
        /// <summary>
        /// Only counts calls; Unity would run the native callback on the render thread.
        /// </summary>
        public static void IssuePluginEvent(System.IntPtr callback, int eventID) => PluginEvents++;
    }
}
