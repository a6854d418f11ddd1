// Stand-in for the engine's object model: GameObjects, components and their hierarchy, with the
// engine's "destroyed compares equal to null" rule.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        internal bool m_destroyed;
        private string m_name;

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        // The engine destroys at the end of the frame; components and objects are marked then.
        public static void Destroy(Object obj) { if (!IsNull(obj)) StandInEngine.QueueDestroy(obj); }
        /// <summary>
        /// The delay is ignored in this stub, so the object is queued for the end of the current
        /// frame; Unity waits the given number of seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float delay) { Destroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) StandInEngine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) StandInEngine.MoveToPersistent(go.transform.root.gameObject);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => StandInEngine.FindAll<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object
        {
            List<T> all = StandInEngine.FindAll<T>();
            return all.Count > 0 ? all[0] : null;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => (GameObject)Clone(original, position, rotation);
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject go = (GameObject)Clone(original, null, null);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            GameObject copy = ObjectCloner.CloneHierarchy(src, position, rotation);
            if (original is GameObject) return copy;
            return copy.GetComponent(original.GetType());
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal StandInScene m_scene;
        private bool m_activeSelf = true;
        public readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (register) StandInEngine.Register(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            if (before != activeInHierarchy) StandInEngine.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            c.name = name;
            m_components.Add(c);
            StandInEngine.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && !c.m_destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            List<T> l = new List<T>();
            foreach (Component c in m_components)
                if (c is T t && !c.m_destroyed) l.Add(t);
            return l.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> l = new List<T>();
            Collect(this, includeInactive, l);
            return l.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
                if (c is T t && !c.m_destroyed) into.Add(t);
            foreach (Transform child in go.m_transform.m_children)
                Collect(child.gameObject, includeInactive, into);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag => m_gameObject.tag;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                bool before = isActiveAndEnabled;
                m_enabled = value;
                if (before != isActiveAndEnabled) StandInEngine.EnabledChanged(this, isActiveAndEnabled);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy && StandInEngine.WasAwoken(this);
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            StandInEngine.Started(c);
            // The engine runs a new coroutine up to its first yield at once.
            c.Step(Coroutine.Phase.Update);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines) c.m_done = true; }
        /// <summary>
        /// In this stub Invoke runs as a coroutine of this behaviour, so StopAllCoroutines also
        /// cancels it; in Unity Invoke is not a coroutine and only CancelInvoke stops it.
        /// </summary>
        public void Invoke(string methodName, float time) { StartCoroutine(InvokeLater(methodName, time)); }
        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// Only world position and rotation are restored here when worldPositionStays is true;
        /// Unity also adjusts localScale so that the world scale is kept.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            StandInEngine.Reparent(gameObject, p != null ? p.gameObject.m_scene : gameObject.m_scene, p == null);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// Only this transform's own localScale is applied, while Unity applies the whole
        /// local-to-world matrix, so ancestors' scales also stretch the offset: with a parent
        /// scaled 2 and a child scaled 1, child.TransformPoint(1,0,0) lies 1 unit from the child
        /// here but 2 units in Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(p, localScale);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(v, localScale);
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 r = Quaternion.Inverse(rotation) * v;
            return new Vector3(r.x / localScale.x, r.y / localScale.y, r.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// Only direct children are compared by exact name; Unity's Transform.Find also takes a
        /// path such as "a/b" to reach deeper descendants.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform c in m_children) if (c.name == n) return c;
            return null;
        }
    }

    // Copies a GameObject hierarchy and every component's fields, remapping references that point
    // inside the original hierarchy to their copies, as the engine's Instantiate does.
    internal static class ObjectCloner
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static GameObject CloneHierarchy(GameObject src, Vector3? position, Quaternion? rotation)
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyObjects(src, null, map);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (KeyValuePair<object, object> kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component c && !(c is Transform))
                    CopyFields(c, (Component)kv.Value, c.GetType(), map);
            StandInEngine.AwakeHierarchy(copy);
            return copy;
        }

        private static GameObject CopyObjects(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(parent == null ? src.name + "(Clone)" : src.name, false);
            map[src] = go;
            map[src.transform] = go.transform;
            go.hideFlags = src.hideFlags;
            go.tag = src.tag;
            go.layer = src.layer;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            if (parent != null) go.transform.SetParent(parent, false);
            if (parent == null) StandInEngine.Register(go);
            if (!src.activeSelf) go.SetActiveSilently(false);
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = go;
                go.m_components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in src.transform.m_children)
                CopyObjects(child.gameObject, go.transform, map);
            return go;
        }

        /// <summary>
        /// Every instance field is copied here, private or not, except readonly value-typed ones
        /// and those MonoBehaviour declares; Unity's Instantiate copies only serialized fields
        /// (public or marked SerializeField) and leaves the rest at their initial values.
        /// </summary>
        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(All | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    if (t == typeof(MonoBehaviour)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out object m)) return m;
            Type t = v.GetType();
            if (v is Object || t.IsValueType || v is string || v is Delegate) return v;
            if (v is Array arr)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object o in (IList)v) list.Add(Remap(o, map));
                return list;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && t.GetConstructor(Type.EmptyTypes) != null && t.Namespace == null)
            {
                object copy = Activator.CreateInstance(t);
                map[v] = copy;
                foreach (FieldInfo f in t.GetFields(All)) f.SetValue(copy, Remap(f.GetValue(v), map));
                return copy;
            }
            return v;
        }
    }

    internal static class GameObjectExtensions
    {
        internal static void SetActiveSilently(this GameObject go, bool value) => go.GetType()
            .GetField("m_activeSelf", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go, value);
    }
}
