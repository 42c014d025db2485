// Stand-in for Unity's physics queries (Physics.Raycast, SyncTransforms, RaycastHit) and
// Component.CompareTag: rays are cast against the live, enabled sphere and box colliders of active
// objects, nearest hit first.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static partial class Physics
    {
        /// <summary>Transforms here are read live, so there is nothing to push to the physics scene.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (Collider collider in Player.Live.OfType<Collider>().ToList()) {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (!Intersect(collider, origin, dir, out float distance, out Vector3 normal)) continue;
                if (distance > maxDistance || (found && distance >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = collider };
                found = true;
            }
            return found;
        }

        private static bool Intersect(Collider collider, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Transform transform = collider.transform;
            if (collider is SphereCollider sphere) {
                Vector3 s = transform.lossyScale;
                float radius = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                Vector3 center = transform.position;
                Vector3 offset = origin - center;
                float b = Vector3.Dot(offset, dir), c = offset.sqrMagnitude - radius * radius;
                float disc = b * b - c;
                if (disc < 0f) return false;
                float root = (float)Math.Sqrt(disc);
                distance = -b - root;
                // When the origin is inside the sphere, this falls back to the exit point and
                // reports a hit, whereas Unity's Raycast does not detect a collider its origin
                // lies inside. The box test below does the same through far.
                if (distance < 0f) distance = -b + root;
                if (distance < 0f) return false;
                normal = (origin + dir * distance - center).normalized;
                return true;
            }
            if (collider is BoxCollider box) {
                // Slab test in the box's local frame.
                Vector3 o = transform.InverseTransformPoint(origin) - box.center;
                Vector3 d = transform.InverseTransformDirection(dir);
                Vector3 s = transform.lossyScale, half = box.size * 0.5f;
                d = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int axis = 0;
                for (int i = 0; i < 3; i++) {
                    if (Math.Abs(d[i]) < 1e-12f) {
                        if (o[i] < -half[i] || o[i] > half[i]) return false;
                        continue;
                    }
                    float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                    if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                    if (t1 > near) { near = t1; axis = i; }
                    if (t2 < far) far = t2;
                    if (near > far) return false;
                }
                if (far < 0f) return false;
                float local = near >= 0f ? near : far;
                Vector3 hit = transform.TransformPoint(o + box.center + d * local);
                distance = Vector3.Distance(origin, hit);
                Vector3 face = Vector3.zero;
                face[axis] = d[axis] > 0f ? -1f : 1f;
                normal = transform.TransformDirection(face).normalized;
                return true;
            }
            // Only sphere and box colliders can be hit here, and other collider shapes never are.
            return false;
        }
    }

    public partial class Component
    {
        public bool CompareTag(string tag) => owner != null && owner.tag == tag;
    }
}
