// Stand-in for what the game's crew portraits render with: Canvas's static willRenderCanvases
// event (which portrait renders switch off around the camera render) and Camera.RenderDontRestore.
namespace UnityEngine
{
    public partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
    }

    public partial class Camera : Behaviour
    {
        public int renders;
        public void RenderDontRestore() { renders++; }
    }
}
