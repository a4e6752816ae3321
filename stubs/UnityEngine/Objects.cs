// Stand-in for the Unity engine's objects, game objects and components (UnityEngine.dll); not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) { if (obj) Player.pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = (T)original.CloneForInstantiate();
            copy.destroyed = false;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        protected internal virtual Object CloneForInstantiate() => (Object)MemberwiseClone();

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            Transform root = go.transform;
            while (root.parent != null) root = root.parent;
            root.gameObject.SetKeep(true);
        }
    }

    /// <summary>
    /// Unlike Unity's PrimitiveType, this stub has no Capsule, Plane or Quad members.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        bool active = true;
        /// <summary>
        /// Any value is accepted here, while Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is stored here, while Unity throws when a tag is assigned that is not defined
        /// in the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
            Player.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            SyncTree();
        }

        internal void SyncTree()
        {
            foreach (Transform t in Tree(transform))
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour b) b.Sync();
        }

        internal void SetKeep(bool value) { foreach (Transform t in Tree(transform)) t.gameObject.keep = value; }

        internal static IEnumerable<Transform> Tree(Transform root)
        {
            yield return root;
            foreach (Transform child in root.children.ToArray())
                foreach (Transform t in Tree(child)) yield return t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("Cannot add component of type " + type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) b.Sync();
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public Component[] GetComponents(Type type) => components.FindAll(type.IsInstanceOfType).ToArray();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => results.AddRange(InChildren<T>(includeInactive));

        internal List<T> InChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list;
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T x) list.Add(x);
            foreach (Transform child in t.children) Collect(child, includeInactive, list);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Make(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        /// <summary>
        /// Instantiate on a game object throws in this stub, whereas Unity copies the whole
        /// hierarchy with all its components.
        /// </summary>
        protected internal override Object CloneForInstantiate() => throw new NotSupportedException("The stand-in does not clone game objects.");

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var tree = new List<Transform>(Tree(transform));
            foreach (Transform t in tree)
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour b) b.Disable();
            foreach (Transform t in tree)
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour b) b.Teardown();
            transform.parent?.children.Remove(transform);
            foreach (Transform t in tree)
            {
                foreach (Component c in t.gameObject.components) c.destroyed = true;
                t.gameObject.destroyed = true;
                Player.objects.Remove(t.gameObject);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (Component c in gameObject.components) if (c is T t) l.Add(t); return l.ToArray(); }
        public T[] GetComponentsInChildren<T>() => gameObject.InChildren<T>(false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.InChildren<T>(includeInactive).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        /// <summary>
        /// Instantiate on a component throws here, whereas Unity clones the component's whole game
        /// object and returns the matching component of the copy.
        /// </summary>
        protected internal override Object CloneForInstantiate() => throw new NotSupportedException("The stand-in does not clone components.");

        internal override void DestroyNow()
        {
            // Destroying a Transform returns silently in this stub, while Unity logs an error that
            // removing the transform is not permitted.
            if (destroyed || this is Transform) return;
            if (this is MonoBehaviour b) { b.Disable(); b.Teardown(); }
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => parentTransform == null ? lp : parentTransform.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => lp = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? lr : parentTransform.rotation * lr;
            set => lr = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(lp, lr, ls); return parentTransform == null ? m : parentTransform.localToWorldMatrix * m; }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            if (parent != null && parent.IsChildOf(this)) { Debug.LogError("Cannot set the parent of " + name + " to one of its own children."); return; }
            Matrix4x4 world = localToWorldMatrix;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                Matrix4x4 m = parent == null ? world : parent.worldToLocalMatrix * world;
                lp = new Vector3(m.m03, m.m13, m.m23);
                lr = parent == null ? worldRotation : Quaternion.Inverse(parent.rotation) * worldRotation;
                ls = new Vector3(
                    Vector3.Dot(lr * Vector3.right, new Vector3(m.m00, m.m10, m.m20)),
                    Vector3.Dot(lr * Vector3.up, new Vector3(m.m01, m.m11, m.m21)),
                    Vector3.Dot(lr * Vector3.forward, new Vector3(m.m02, m.m12, m.m22)));
            }
            if (parent != null) gameObject.SetKeep(parent.gameObject.keep);
            gameObject.SyncTree();
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == parent) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (this is MonoBehaviour b) b.Sync(); }
        }
    }

    public sealed class Coroutine
    {
        readonly IEnumerator routine;
        internal readonly MonoBehaviour owner;
        internal readonly int frame = Time.frameCount;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        // Runs to the next yield; each yield waits one frame.
        internal void Step()
        {
            // The value each step yields is never examined, so wait objects or nested routines
            // resume after one frame, unlike Unity, which honours them.
            try { done = !routine.MoveNext(); }
            catch (Exception e) { Player.LogException(e); done = true; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, notified, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Player.coroutines.Add(c);
            c.Step();
            return c;
        }

        internal void Sync()
        {
            if (destroyed || gameObject == null) return;
            bool act = gameObject.activeInHierarchy;
            if (act && !awoken) { awoken = true; Player.Send(this, "Awake"); if (destroyed) return; }
            bool should = act && enabled;
            if (should == notified) return;
            notified = should;
            if (!act) Player.coroutines.RemoveAll(c => c.owner == this);
            Player.Send(this, should ? "OnEnable" : "OnDisable");
        }

        internal void Disable() { if (notified) { notified = false; Player.Send(this, "OnDisable"); } }

        internal void Teardown()
        {
            Player.coroutines.RemoveAll(c => c.owner == this);
            if (awoken) { awoken = false; Player.Send(this, "OnDestroy"); }
        }
    }
}
