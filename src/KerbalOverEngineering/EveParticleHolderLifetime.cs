/*
 * At the main menu, and only when its startup option is enabled, this locates ParticleField in the
 * loaded Atmosphere assembly. It patches InitGameObjects(Transform) only if that method's
 * fingerprint matches and no other prefix or transpiler is present. The transpiler redirects the
 * material construction and assignment to AssignMaterial, which adds an EveParticleHolderAssets
 * component to the renderer's object. It also redirects the MeshFilter.mesh read to GetMesh, which
 * records any per-instance mesh copy on that same component. When the holder object is destroyed,
 * the component destroys the material and mesh it owns. GetMesh expects AssignMaterial to have
 * already run on the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Quamevik.Menu;
using UnityEngine;

namespace KerbalOverEngineering
{
    /// <summary>
    /// Runs when the main menu loads, and only once per game session.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    internal sealed class EveParticleHolderLifetime : MonoBehaviour
    {
        /// <summary>
        /// Expected MethodContract fingerprint of InitGameObjects; any other body leaves the method
        /// unpatched.
        /// </summary>
        private const string HolderContract = "AA9E8A48582F2B8B62B304B89A254AA011A1278B6109129F2C77E6403C9CFF6C";

        private void Awake()
        {
            if (StartupOptions.Enabled("eve-target-lifetime"))
            {
                Type particleField = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => assembly.GetName().Name == "Atmosphere")
                    .Select(assembly => assembly.GetType("Atmosphere.ParticleField", false))
                    .FirstOrDefault(type => type != null);
                if (particleField != null) Install(particleField);
            }
            // The behaviour exists only to install the patch, so it removes itself whether or not
            // patching happened.
            Destroy(this);
        }

        private static void Install(Type particleField)
        {
            MethodInfo target = AccessTools.DeclaredMethod(particleField, "InitGameObjects", new[] { typeof(Transform) });
            if (target == null || !MethodContract.Matches(target, HolderContract)) return;
            Patches patches = Harmony.GetPatchInfo(target);
            // Another prefix or transpiler could skip or change the instructions that the
            // fingerprint vouched for, so patching stops here.
            if (patches != null && (patches.Prefixes.Count > 0 || patches.Transpilers.Count > 0)) return;
            Harmony harmony = new Harmony("ralnotra.eve.particle-holder-lifetime");
            try
            {
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(EveParticleHolderLifetime), nameof(Rewrite)));
            }
            catch (Exception exception)
            {
                // A failed bytecode replacement may already have changed the stock method.
                harmony.UnpatchAll(harmony.Id);
                Debug.LogWarning("[RALNOTRA EVE Particles] Holder lifetime unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Requires exactly one "newobj Material(Shader)" directly followed by the
        /// Renderer.material setter, and exactly one MeshFilter.mesh getter. Any other shape
        /// throws, and Install catches that and logs a warning.
        /// </summary>
        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var constructor = AccessTools.Constructor(typeof(Material), new[] { typeof(Shader) });
            var materialProperty = AccessTools.PropertySetter(typeof(Renderer), "material");
            var meshProperty = AccessTools.PropertyGetter(typeof(MeshFilter), "mesh");
            int materialIndex = -1, meshIndex = -1;
            for (int index = 0; index < code.Count; index++)
            {
                if (code[index].opcode == OpCodes.Newobj && Equals(code[index].operand, constructor) &&
                    index + 1 < code.Count && code[index + 1].Calls(materialProperty))
                {
                    // A label or block on the setter would let other paths reach it without the
                    // newobj, so the pair cannot be rewritten safely.
                    if (materialIndex >= 0 || code[index + 1].labels.Count > 0 || code[index + 1].blocks.Count > 0)
                        throw new InvalidOperationException("Ambiguous EVE particle holder material assignment.");
                    materialIndex = index;
                }
                if (code[index].Calls(meshProperty))
                {
                    if (meshIndex >= 0) throw new InvalidOperationException("Ambiguous EVE particle holder mesh access.");
                    meshIndex = index;
                }
            }
            if (materialIndex < 0 || meshIndex < 0)
                throw new InvalidOperationException("EVE particle holder allocation pattern changed.");
            // Turning newobj into nop leaves the shader on the stack above the renderer. The
            // rewritten call then consumes both as AssignMaterial(renderer, shader). Changing only
            // the opcode and operand keeps any labels on these instructions.
            code[materialIndex].opcode = OpCodes.Nop;
            code[materialIndex].operand = null;
            code[materialIndex + 1].opcode = OpCodes.Call;
            code[materialIndex + 1].operand = AccessTools.DeclaredMethod(typeof(EveParticleHolderLifetime), nameof(AssignMaterial));
            // The instance getter and static GetMesh(MeshFilter) both pop a MeshFilter and push a
            // Mesh, so the stack shape is unchanged.
            code[meshIndex].opcode = OpCodes.Call;
            code[meshIndex].operand = AccessTools.DeclaredMethod(typeof(EveParticleHolderLifetime), nameof(GetMesh));
            return code;
        }

        private static void AssignMaterial(Renderer renderer, Shader shader)
        {
            var owner = renderer.gameObject.AddComponent<EveParticleHolderAssets>();
            owner.AssignMaterial(renderer, shader);
        }

        private static Mesh GetMesh(MeshFilter filter)
        {
            // Finds the component that AssignMaterial added to this object, which holds the mesh
            // copy for later cleanup.
            var owner = filter.GetComponent<EveParticleHolderAssets>();
            return owner.GetMesh(filter);
        }
    }

    internal sealed class EveParticleHolderAssets : MonoBehaviour
    {
        private Material material;
        private Mesh mesh;

        internal void AssignMaterial(Renderer renderer, Shader shader)
        {
            material = new Material(shader);
            renderer.material = material;
        }

        /// <summary>
        /// Reading filter.mesh can replace the shared mesh with a per-instance copy. Only that copy
        /// is recorded, so the shared asset is never destroyed here.
        /// </summary>
        internal Mesh GetMesh(MeshFilter filter)
        {
            Mesh stock = filter.sharedMesh;
            Mesh copy = filter.mesh;
            if (copy != stock) mesh = copy;
            return copy;
        }

        private void OnDestroy()
        {
            // The fields are cleared before Destroy is called, so each object is released at most
            // once through this component.
            Mesh copy = mesh;
            Material holder = material;
            mesh = null;
            material = null;
            if (copy != null) Destroy(copy);
            if (holder != null) Destroy(holder);
        }
    }
}
