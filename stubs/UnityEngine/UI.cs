// Stand-in for Unity's UI layer (RectTransform, Canvas, UnityEngine.UI.RawImage): rectangles in
// world space with their screen projection (overlay canvases map world to screen 1:1).
using UnityEngine;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class RectTransform : Transform
    {
        public Rect rect { get; set; }
        /// <summary>
        /// Equals rect.size here; in Unity sizeDelta is the size relative to the anchors and equals
        /// rect.size only when the anchors meet.
        /// </summary>
        public Vector2 sizeDelta { get => rect.size; set => rect = new Rect(rect.position, value); }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas { get { Canvas top = this; for (Transform t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; } return top; } }
    }

    public partial class CanvasRenderer : Component
    {
        public float alpha = 1f;
        /// <summary>
        /// Returns this renderer's own alpha only; Unity also multiplies in the alpha of parent
        /// CanvasGroups.
        /// </summary>
        public float GetInheritedAlpha() => alpha;
    }

    public partial class Camera
    {
        public Rect pixelRect { get; set; } = new Rect(0f, 0f, Screen.width, Screen.height);
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // There is no projection here, unlike Unity: the result is the camera-space x and y
            // shifted by half the pixelRect.
            Vector3 local = transform.InverseTransformPoint(position);
            return new Vector3(local.x + pixelRect.width / 2f, local.y + pixelRect.height / 2f, local.z);
        }
    }

    public partial struct Rect
    {
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
    }

    public partial struct Vector2
    {
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }
}

namespace UnityEngine.UI
{
    public partial class RawImage : Behaviour
    {
        public Texture texture { get; set; }
        public Color color { get; set; } = Color.white;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }
}
