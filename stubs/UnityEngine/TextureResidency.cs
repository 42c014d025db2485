// Stand-in additions for the texture residency code: asset identity (persistent assets that
// Resources.UnloadAsset drops and the internal Object.ForceLoadFromInstanceID brings back, as
// Unity reloads an asset from its file), GameObject.scene, Texture2D with an explicit mip count,
// Texture2DArray, Cubemap, the managed Material.SetTexture overloads, Renderer.GetSharedMaterials,
// upload settings and Profiler sizes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        private static readonly Dictionary<int, Object> persistent = new Dictionary<int, Object>();
        /// <summary>False after Resources.UnloadAsset dropped a persistent asset's data.</summary>
        internal bool resident = true;

        /// <summary>Host side: marks an object as loaded from the game's asset files.</summary>
        public static void MarkPersistent(Object asset) { lock (persistent) persistent[asset.GetInstanceID()] = asset; }

        private static bool IsPersistent(Object obj) { lock (persistent) return (object)obj != null && persistent.ContainsKey(obj.GetInstanceID()); }

        /// <summary>Loads a persistent asset again by its instance id (its data comes back from the asset file).</summary>
        private static Object ForceLoadFromInstanceID(int instanceID)
        {
            Object asset;
            lock (persistent) persistent.TryGetValue(instanceID, out asset);
            if (asset == null) return null;
            asset.resident = true;
            return asset;
        }

        /// <summary>Host side: whether an asset's data is loaded.</summary>
        public static bool IsResident(Object asset) => asset != null && asset.resident;
    }

    public static partial class Resources
    {
        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is GameObject || assetToUnload is Component) throw new ArgumentException("UnloadAsset may only be used on individual assets");
            if (assetToUnload != null) assetToUnload.resident = false;
        }
    }

    public partial class GameObject
    {
        internal bool asset;
        /// <summary>Host side: marks a prefab as an asset (in no scene; scene loads leave it).</summary>
        public void MarkAsset() { asset = true; dontDestroyOnLoad = true; }
    }

    public partial class Texture2D
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount > 1, linear)
        {
            mipLevels = mipCount;
            graphicsFormat = Experimental.Rendering.GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linear);
        }
    }

    public partial class Texture2DArray : Texture
    {
        /// <summary>
        /// format and mipChain are ignored and no texel storage exists, so mipmapCount stays 1 even
        /// where Unity would build a mip chain.
        /// </summary>
        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain)
        { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; }
        /// <summary>
        /// This is always false here, but Unity reports a Texture2DArray or Cubemap created from
        /// script as readable.
        /// </summary>
        public override bool isReadable => false;
    }

    public partial class Cubemap : Texture
    {
        private readonly int mips = 1;
        /// <summary>
        /// The mipChain argument is ignored, so mipmapCount stays 1.
        /// </summary>
        public Cubemap(int width, TextureFormat format, bool mipChain) { this.width = width; height = width; }
        public Cubemap(int width, Experimental.Rendering.GraphicsFormat format, TextureCreationFlags flags, int mipCount)
        { this.width = width; height = width; graphicsFormat = format; mips = mipCount; }
        public override int mipmapCount => mips;
        public override bool isReadable => false;
    }

    public partial class Material
    {
        /// <summary>
        /// The element argument is ignored and the texture is stored as for plain SetTexture. Unity
        /// binds the chosen depth or stencil sub-element.
        /// </summary>
        public void SetTexture(int nameID, RenderTexture value, Rendering.RenderTextureSubElement element) => properties[nameID] = value;
        public void SetTexture(string name, RenderTexture value, Rendering.RenderTextureSubElement element) => SetTexture(Shader.PropertyToID(name), value, element);
    }


    public static partial class QualitySettings
    {
        public static bool asyncUploadPersistentBuffer { get; set; } = true;
        public static int asyncUploadBufferSize { get; set; } = 4;
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderTextureSubElement { Color = 0, Depth = 1, Stencil = 2, Default = 3 }
}

namespace UnityEngine.Experimental.Rendering
{
    public static partial class GraphicsFormatUtility
    {
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            switch (format) {
            case TextureFormat.DXT1: return isSRGB ? GraphicsFormat.RGBA_DXT1_SRGB : GraphicsFormat.RGBA_DXT1_UNorm;
            case TextureFormat.DXT5: return isSRGB ? GraphicsFormat.RGBA_DXT5_SRGB : GraphicsFormat.RGBA_DXT5_UNorm;
            case TextureFormat.BC4: return GraphicsFormat.R_BC4_UNorm;
            case TextureFormat.BC5: return GraphicsFormat.RG_BC5_UNorm;
            case TextureFormat.BC7: return isSRGB ? GraphicsFormat.RGBA_BC7_SRGB : GraphicsFormat.RGBA_BC7_UNorm;
            case TextureFormat.Alpha8: case TextureFormat.R8: return isSRGB ? GraphicsFormat.R8_SRGB : GraphicsFormat.R8_UNorm;
            default: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        /// <summary>Bytes an object holds: a texture's CPU copy plus its GPU copy while resident.</summary>
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            if (o is Texture2D t) return (t.raw != null ? t.raw.Length : 0) + (o.resident ? Texture2D.SizeOf(t.format, t.width, t.height) : 0);
            // Objects other than Texture2D report zero, and the texture sum counts only the top
            // mip level, unlike Unity's profiler, which measures every object type.
            return 0;
        }
    }
}

namespace UnityEngine
{
    public partial class GameObject
    {
        public Component[] GetComponentsInChildren(System.Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(this, includeInactive, found);
            return found.Where(type.IsInstanceOfType).ToArray();
        }
    }

    public partial class Component
    {
        public Component[] GetComponentsInChildren(System.Type type, bool includeInactive) => gameObject.GetComponentsInChildren(type, includeInactive);
    }

}

namespace Unity.Collections
{
    public unsafe partial struct NativeArray<T>
    {
        public static void Copy(NativeArray<T> src, NativeArray<T> dst)
        {
            if (src.length != dst.length) throw new System.ArgumentException("Arrays differ in length");
            System.Buffer.MemoryCopy(src.buffer, dst.buffer, (long)dst.length * sizeof(T), (long)src.length * sizeof(T));
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
}

namespace UnityEngine
{
    public partial struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public static partial class GeometryUtility
    {
        /// <summary>The six frustum planes (left, right, bottom, top, near, far) of projection times view, normals inward.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
            Vector4 r0 = new Vector4(m.m00, m.m01, m.m02, m.m03), r1 = new Vector4(m.m10, m.m11, m.m12, m.m13);
            Vector4 r2 = new Vector4(m.m20, m.m21, m.m22, m.m23), r3 = new Vector4(m.m30, m.m31, m.m32, m.m33);
            Vector4[] rows = { r3 + r0, r3 + r0 * -1f, r3 + r1, r3 + r1 * -1f, r3 + r2, r3 + r2 * -1f };
            for (int i = 0; i < 6; i++) {
                var n = new Vector3(rows[i].x, rows[i].y, rows[i].z);
                float length = n.magnitude;
                planes[i] = new Plane { normal = n / length, distance = rows[i].w / length };
            }
        }
    }

    public partial class Camera { public bool orthographic { get; set; } }
}

namespace UnityEngine
{
    public partial class Camera
    {
        public static int GetAllCameras(Camera[] cameras)
        {
            Camera[] all = allCameras;
            int count = System.Math.Min(all.Length, cameras.Length);
            System.Array.Copy(all, cameras, count);
            return count;
        }
    }
}
