// Stand-in for EVE's TextureWrapper: a configured texture (its GameData url in `value`, loaded from
// the DDS file) whose alpha mask channel (`alphaMask`, when configured) selects the shader keywords
// and properties of layer i.
using System;
using UnityEngine;

namespace Utils
{
    public enum AlphaMaskEnum { ALPHAMAP_R, ALPHAMAP_G, ALPHAMAP_B, ALPHAMAP_A }

    public partial class TextureWrapper
    {
        public bool isAlphaMap;
        public AlphaMaskEnum alphaMask;
        public string value;
        public Texture2D texture;

        public TextureWrapper() { }

        public TextureWrapper(ConfigNode node)
        {
            value = node.GetValue("value");
            string mask = node.GetValue("alphaMask");
            isAlphaMap = mask != null;
            if (isAlphaMap) alphaMask = (AlphaMaskEnum)Enum.Parse(typeof(AlphaMaskEnum), mask);
            texture = TextureConverter.DDSFromGameData(value);
        }

        public void SetAlphaMask(Material mat, int i)
        {
            Vector4 mask = new Vector4(alphaMask == AlphaMaskEnum.ALPHAMAP_R ? 1f : 0f, alphaMask == AlphaMaskEnum.ALPHAMAP_G ? 1f : 0f,
                alphaMask == AlphaMaskEnum.ALPHAMAP_B ? 1f : 0f, alphaMask == AlphaMaskEnum.ALPHAMAP_A ? 1f : 0f);
            if (isAlphaMap)
            {
                mat.EnableKeyword("ALPHAMAP_" + i);
                mat.DisableKeyword("ALPHAMAP_N_" + i);
                mat.SetVector("alphaMask" + i, mask);
                mat.SetFloat("useAlphaMask" + i, 1f);
                mat.EnableKeyword(alphaMask.ToString() + "_" + i);
            }
            else
            {
                mat.DisableKeyword("ALPHAMAP_" + i);
                mat.SetFloat("useAlphaMask" + i, 0f);
                mat.DisableKeyword(alphaMask.ToString() + "_" + i);
            }
        }
    }
}
