// Stand-in for Unity's external texture binding: Texture2D.UpdateExternalTexture points the
// texture at another native texture (its GetNativeTexturePtr), and updateCount counts updates.
using System;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public uint updateCount { get; protected set; }
    }

    public partial class Texture2D : Texture
    {
        public void UpdateExternalTexture(IntPtr nativeTex) { m_CachedPtr = nativeTex; updateCount++; }
    }
}
