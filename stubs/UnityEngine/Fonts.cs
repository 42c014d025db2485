// Stand-in for the GPU readback requests that 009 static-font-atlas makes with a callback; the
// readback itself is in TextMeshPro.cs.
using System;

namespace UnityEngine.Rendering
{
    public static partial class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) =>
            Done(Read(src, null), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) =>
            Done(Read(src, dstFormat), callback);

        private static AsyncGPUReadbackRequest Done(AsyncGPUReadbackRequest request, Action<AsyncGPUReadbackRequest> callback)
        {
            callback?.Invoke(request);
            return request;
        }
    }
}
