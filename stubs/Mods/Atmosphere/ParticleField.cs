// Stand-in for EVE's particle fields: the particle mesh (one random quad per particle), the holder
// object that renders it, and the per-camera renderer that is enabled frame by frame.
using UnityEngine;
using UnityEngine.Rendering;

namespace Atmosphere
{
    public partial class ParticleField
    {
        public int particleCount = 1000;
        GameObject holder;
        Mesh mesh;

        public void InitGameObjects(Transform parent)
        {
            holder = new GameObject("EVE particle holder");
            holder.transform.parent = parent;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.material = new Material(Shader.Find("EVE/Particle"));
            MeshFilter filter = holder.AddComponent<MeshFilter>();
            filter.sharedMesh = createMesh(particleCount);
            mesh = filter.mesh;
        }

        public Mesh createMesh(int count)
        {
            Vector3[] vertices = new Vector3[count * 4], normals = new Vector3[count * 4];
            Vector2[] corners = new Vector2[count * 4], noises = new Vector2[count * 4];
            int[] triangles = new int[count * 6];
            Vector2[] quad = { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) };
            for (int i = 0; i < count; i++)
            {
                Vector3 position = 0.5f * new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                Vector3 normal = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                Vector2 noise = new Vector2(Random.Range(0f, 1f), Random.Range(0f, 1f));
                for (int corner = 0; corner < 4; corner++)
                {
                    vertices[i * 4 + corner] = position; normals[i * 4 + corner] = normal;
                    corners[i * 4 + corner] = quad[corner]; noises[i * 4 + corner] = noise;
                }
                int start = i * 4;
                triangles[i * 6] = start; triangles[i * 6 + 1] = start + 1; triangles[i * 6 + 2] = start + 2;
                triangles[i * 6 + 3] = start + 3; triangles[i * 6 + 4] = start; triangles[i * 6 + 5] = start + 2;
            }
            Mesh result = new Mesh { indexFormat = count * 4 > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            result.vertices = vertices; result.normals = normals; result.uv = corners; result.uv2 = noises; result.triangles = triangles;
            result.RecalculateBounds();
            return result;
        }

        public partial class ParticleFieldRenderer : MonoBehaviour
        {
            public int enabledFrame = -1;

            public void EnableForThisFrame() { enabledFrame = Time.frameCount; }
        }
    }
}
