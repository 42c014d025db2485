// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): a destroyed object compares equal to null while still referenced,
// Destroy takes effect at the end of the frame and DestroyImmediate at once. The frame loop that
// drives the messages is in Player.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace StandIn
{
    /// <summary>Marks a stand-in method whose IL stubs/StandInTools reshapes after compiling.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = true)]
    public sealed class StandInShapeAttribute : Attribute
    {
        public StandInShapeAttribute(string shape) { Shape = shape; }
        public string Shape { get; }
    }
}

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId;
        internal bool destroyed;
        internal bool dontDestroyOnLoad;
        // Non-zero while the native side of the object lives, as in Unity (private there; the
        // plug-ins were built against a publicized UnityEngine).
        public IntPtr m_CachedPtr;

        public Object()
        {
            instanceId = nextInstanceId++;
            m_CachedPtr = new IntPtr(instanceId);
            Player.Register(this);
        }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal bool Alive => !destroyed;

        public static implicit operator bool(Object exists) => (object)exists != null && !exists.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed;
            bool yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            Player.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null) return;
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if ((object)target == null) return;
            GameObject owner = target as GameObject ?? (target as Component)?.gameObject;
            // A target under a parent marks its root instead. Unity acts only on root GameObjects
            // and components on them, and logs a warning for any other target.
            if (owner != null) owner.Root.dontDestroyOnLoad = true;
            target.dontDestroyOnLoad = true;
        }

        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            m_CachedPtr = IntPtr.Zero;
            Player.Unregister(this);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Player.Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        /// <summary>
        /// This overload has no activity check, so components on inactive objects are returned too,
        /// unlike the generic overload and unlike Unity.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) =>
            Player.Live.Where(type.IsInstanceOfType).ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        /// <summary>A component is copied with its whole GameObject, as Unity does; the copy's matching component is returned.</summary>
        public static Object Instantiate(Object original)
        {
            // A Transform is copied on its own here, with no GameObject. Unity copies the whole
            // GameObject for any component, a Transform included.
            if (!(original is Component component) || component is Transform || component.gameObject == null) return original.Clone();
            int index = component.gameObject.components.IndexOf(component);
            return ((GameObject)component.gameObject.Clone()).components[index];
        }

        /// <summary>Copies the object; GameObjects copy their components and children.</summary>
        protected internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.Reinitialise();
            return copy;
        }

        private void Reinitialise()
        {
            typeof(Object).GetField(nameof(instanceId), System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance).SetValue(this, nextInstanceId++);
            m_CachedPtr = new IntPtr(instanceId);
            destroyed = false;
            dontDestroyOnLoad = false;
            name = name + "(Clone)";
            Player.Register(this);
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
        }
        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (Type type in types) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed &&
            (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal GameObject Root => transform.root.gameObject;

        public void SetActive(bool value)
        {
            // Only this object's own behaviours get OnEnable or OnDisable. Unity also sends them
            // to the behaviours of active children, whose activeInHierarchy changes as well.
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToList()) {
                if (value) Player.Activate(behaviour);
                else if (behaviour.enabled) Player.Send(behaviour, "OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.Attach(this);
            components.Add(component);
            if (component is Behaviour behaviour) Player.Activate(behaviour);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }
        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            found.AddRange(node.GetComponents<T>());
            foreach (Transform child in node.transform.children.ToList()) Collect(child.gameObject, includeInactive, found);
        }
        /// <summary>
        /// Inactive ancestors are searched too, unlike Unity's parameterless GetComponentInParent,
        /// which only finds components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent) {
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// This matches the whole name only, whereas Unity's GameObject.Find also reads a
        /// '/'-separated path.
        /// </summary>
        public static GameObject Find(string name) =>
            Player.Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component component in components.ToList()) component.DestroyNow();
            base.DestroyNow();
        }

        /// <summary>
        /// Tag, active state and hideFlags are not copied, so the clone is active and Untagged,
        /// whereas Unity keeps them. Each behaviour also gets Awake and OnEnable as soon as it is
        /// added, before later components and children exist. Unity wakes the copy only once the
        /// whole hierarchy is built.
        /// </summary>
        protected internal override Object Clone()
        {
            var copy = new GameObject(name + "(Clone)");
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.layer = layer;
            foreach (Component component in components) {
                if (component is Transform) continue;
                var clone = (Component)component.CloneComponent();
                clone.Attach(copy);
                copy.components.Add(clone);
                if (clone is Behaviour behaviour) Player.Activate(behaviour);
            }
            foreach (Transform child in transform.children.ToList()) {
                var childCopy = (GameObject)child.gameObject.Clone();
                childCopy.name = child.gameObject.name;
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public partial class Component : Object
    {
        private GameObject owner;
        internal void Attach(GameObject gameObject) { owner = gameObject; name = gameObject.name; }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public bool TryGetComponent<T>(out T component) { component = owner.GetComponent<T>(); return component != null; }

        internal Object CloneComponent()
        {
            var copy = (Component)MemberwiseClone();
            typeof(Object).GetMethod("Reinitialise", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance).Invoke(copy, null);
            copy.name = name;
            if (copy is Behaviour behaviour) behaviour.ResetLifecycle();
            return copy;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour behaviour) behaviour.Teardown();
            base.DestroyNow();
            owner?.components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool awoken, started, disabledSent;
        public bool enabled {
            get => enabledValue;
            set {
                if (enabledValue == value) return;
                enabledValue = value;
                if (!awoken || gameObject == null || !gameObject.activeInHierarchy) return;
                Player.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy && !destroyed;
        internal void ResetLifecycle() { awoken = false; started = false; }
        internal void Teardown()
        {
            if (!awoken) return;
            if (isActiveAndEnabled) Player.Send(this, "OnDisable");
            Player.Send(this, "OnDestroy");
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        /// <summary>
        /// Nothing here checks that the object is active. Unity refuses to start a coroutine on an
        /// inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartNamed(methodName,
            StartCoroutine((IEnumerator)GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, null)));
        public void StopCoroutine(Coroutine routine) => Player.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Player.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Player.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => Player.Invoke(this, methodName, time);
        public void CancelInvoke() => Player.CancelInvoke(this);
        public static void print(object message) => Debug.Log(message);
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        public Transform parent { get => parentValue; set => SetParent(value); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// This finds direct children by exact name only, whereas Unity's Transform.Find also walks
        /// a '/'-separated path.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// With worldPositionStays only the world position is kept, whereas Unity also keeps world
        /// rotation and scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        /// <summary>
        /// The setter uses FromToRotation from forward, whereas Unity uses LookRotation, so the
        /// roll about the new forward axis can differ.
        /// </summary>
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.FromToRotation(Vector3.forward, value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = Quaternion.Inverse(rotation) * v;
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }
}
