// Stand-in for TextMesh Pro font assets (TMP_FontAsset: type, atlas, material), the profiler's
// memory query and the GPU readback API, as 009 static-font-atlas reaches them. The stand-in
// has no GPU, so a texture's memory is its GPU-side size plus the CPU copy while readable, and
// async readback reports itself unsupported.
using System;
using Unity.Collections;

namespace TMPro
{
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        public enum FontAssetTypes { None = 0, SDF = 1, Bitmap = 2 }
        public FontAssetTypes fontAssetType;
        public UnityEngine.Texture2D atlas;
        public UnityEngine.Material material;
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            if (!(o is Texture2D texture)) return 0;
            long gpu = Texture2D.SizeOf(texture.format, texture.width, texture.height);
            return gpu + (texture.isReadable && texture.raw != null ? texture.raw.Length : 0);
        }
    }
}

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => false;
    }
}

namespace UnityEngine.Rendering
{
    public partial struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;
        public bool done => true;
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>() where T : unmanaged => throw new InvalidOperationException("Cannot access the data as it is not available");
    }

    public static partial class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) => new AsyncGPUReadbackRequest();
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) => new AsyncGPUReadbackRequest();
    }
}
