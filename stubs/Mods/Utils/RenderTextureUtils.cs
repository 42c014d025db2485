// Stand-in for EVE's render target factories: single targets and histories (eyes x frames x 1).
using UnityEngine;

namespace Utils
{
    public partial class History<T>
    {
        public T[,,] array;
        public History(int eyes, int frames, int layers) { array = new T[eyes, frames, layers]; }
    }

    public static partial class RenderTextureUtils
    {
        public static RenderTexture CreateRenderTexture(int width, int height, RenderTextureFormat format)
        {
            RenderTexture texture = new RenderTexture(width, height, 0, format);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.Create();
            return texture;
        }

        public static History<RenderTexture> CreateRTHistoryManager(int eyes, int frames, int width, int height, RenderTextureFormat format)
        {
            History<RenderTexture> history = new History<RenderTexture>(eyes, frames, 1);
            for (int eye = 0; eye < eyes; eye++)
                for (int frame = 0; frame < frames; frame++)
                    history.array[eye, frame, 0] = CreateRenderTexture(width, height, format);
            return history;
        }

        public static void ReleaseRTHistoryManager(History<RenderTexture> history)
        {
            foreach (RenderTexture texture in history.array) texture.Release();
        }
    }
}
