// Stand-in additions to UnityEngine reached by the flight add-ons: the scene a GameObject belongs
// to (its root's, or DontDestroyOnLoad), a renderer's shared material list, physic materials on
// colliders, AudioSource, Sprite and Canvas.
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class GameObject
    {
        private readonly Scene createdIn = SceneManager.GetActiveScene();
        // A prefab marked as an asset (MarkAsset) is in no scene.
        public Scene scene => Root.asset ? default : Root.dontDestroyOnLoad ? SceneManager.DontDestroyOnLoadScene
            : Root == this ? createdIn : Root.scene;
    }

    public partial class Renderer
    {
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(sharedMaterials); }
    }

    public partial class PhysicMaterial : Object { }

    public partial class Collider
    {
        public PhysicMaterial sharedMaterial { get; set; }
    }

    public partial class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
    }

    public partial class Canvas : Behaviour { }
}
