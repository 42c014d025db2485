// Stand-in for the TextureReplacer mod: at the main menu it turns every bilinear texture of the
// game database trilinear (LoadDefaultTextures).
using UnityEngine;

namespace TextureReplacer
{
    public class Replacer
    {
        public static Replacer Instance;

        public void LoadDefaultTextures()
        {
            foreach (GameDatabase.TextureInfo info in GameDatabase.Instance.databaseTexture) {
                Texture2D texture = info.texture;
                if (texture.filterMode == FilterMode.Bilinear) texture.filterMode = FilterMode.Trilinear;
            }
        }
    }

    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class TextureReplacer : MonoBehaviour
    {
        private void Start()
        {
            Replacer.Instance = new Replacer();
            Replacer.Instance.LoadDefaultTextures();
        }
    }
}
