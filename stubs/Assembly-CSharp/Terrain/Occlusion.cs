// Stand-in for the game's thermal occlusion data (OcclusionData): each update turns the flow
// direction onto the up axis and projects the part's eight bounding-box corners onto the plane
// across the flow, giving the projected extents and area.
using UnityEngine;

public partial class OcclusionData
{
    public Vector3[] corners = new Vector3[8];
    public float minX, maxX, minZ, maxZ;

    public OcclusionData(Bounds bounds)
    {
        for (int i = 0; i < 8; i++)
            corners[i] = bounds.center + Vector3.Scale(bounds.extents,
                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
    }

    public void Update(Vector3 velocity, bool useDragArea)
    {
        Quaternion rotation = Quaternion.FromToRotation(velocity, Vector3.up);
        ProjectCorners(rotation);
        projectedArea = (double)(maxX - minX) * (maxZ - minZ);
    }

    public void ProjectCorners(Quaternion rotation)
    {
        minX = minZ = float.MaxValue;
        maxX = maxZ = float.MinValue;
        for (int i = 0; i < corners.Length; i++) {
            Vector3 point = rotation * corners[i];
            minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
            minZ = Mathf.Min(minZ, point.z); maxZ = Mathf.Max(maxZ, point.z);
        }
    }
}
