// Stand-in for the ShineFix mod: PatchRenderer gives a part renderer its own copy of the material
// with the specular fix applied.
using UnityEngine;

namespace ShineFix
{
    public static partial class Runtime
    {
        public static int Patched;

        public static void PatchRenderer(string partName, Renderer renderer, bool specular, bool force)
        {
            Material source = renderer.sharedMaterial;
            if (source == null || !force && source.name.EndsWith(" (ShineFix)")) return;
            var patched = new Material(source) { name = source.name + " (ShineFix)" };
            patched.SetFloat("_Shininess", specular ? 0.078f : 0f);
            renderer.sharedMaterial = patched;
            Patched++;
        }
    }
}
