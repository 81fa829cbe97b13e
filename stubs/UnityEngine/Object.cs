// Stand-in for Unity's object model (UnityEngine): objects, game objects, components and behaviours,
// run one frame at a time by PlayerLoop. Plain: only what the game calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        string m_Name = string.Empty;
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return (an || bn) ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && m_Destroyed); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj) { if (!IsNull(obj)) PlayerLoop.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the target alive when another scene
        /// is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static Object Instantiate(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.CloneHierarchy(go);
            if (original is Component c) return Cloner.CloneHierarchy(c.gameObject).GetComponent(c.GetType());
            // Any other Object is a shallow copy here, so its reference fields are shared with the
            // original; Unity copies the object's serialized data instead.
            var copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            var copy = Instantiate(original);
            var tr = copy is GameObject go ? go.transform : (copy as Component)?.transform;
            if (tr != null) { tr.position = position; tr.rotation = rotation; }
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type)
        {
            foreach (var go in PlayerLoop.SceneObjects())
                if (go.IsRunning)
                    foreach (var c in go.m_Components)
                        if (type.IsInstanceOfType(c)) return c;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset; // a template loaded from Resources: outside the scene, never run
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0, false)
        {
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rect, bool asset)
        {
            this.name = name;
            m_IsAsset = asset;
            Attach(rect ? new RectTransform() : new Transform());
            if (!asset) PlayerLoop.Register(this);
        }

        public Transform transform { get { return (Transform)m_Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy { get { return m_ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        internal bool IsRunning { get { return !m_IsAsset && !m_Destroyed && activeInHierarchy; } }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = IsRunning;
            m_ActiveSelf = value;
            // Unlike Unity, no OnEnable or OnDisable is sent here. Becoming active only awakens
            // components that have not yet had Awake, and becoming inactive only stops coroutines.
            if (was != IsRunning) PlayerLoop.ActiveChanged(this, !was);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Only Awake is sent here, while Unity also calls OnEnable right after Awake on an
            // active object.
            if (IsRunning) PlayerLoop.Awaken(c);
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component[] GetComponents(Type type) { return Collect(type, false, false).ToArray(); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var list = Collect(type, true, includeInactive);
            return list.Count > 0 ? list[0] : null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return Collect(type, true, includeInactive).ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Cast<T>(Collect(typeof(T), true, includeInactive)); }
        public T GetComponentInParent<T>()
        {
            for (var tr = transform; tr != null; tr = tr.parent)
            {
                var c = tr.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default(T);
        }

        List<Component> Collect(Type type, bool children, bool includeInactive)
        {
            var list = new List<Component>();
            if (!includeInactive && children && !activeInHierarchy) return list;
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
            if (children)
                foreach (var child in transform.m_Children)
                    if (includeInactive || child.gameObject.m_ActiveSelf) list.AddRange(child.gameObject.Collect(type, true, includeInactive));
            return list;
        }
        static T[] Cast<T>(List<Component> list)
        {
            var a = new T[list.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)list[i];
            return a;
        }

        public static GameObject Find(string name)
        {
            var path = name.Split('/');
            foreach (var go in PlayerLoop.SceneObjects())
            {
                if (!go.IsRunning || go.name != path[path.Length - 1]) continue;
                var tr = go.transform;
                int i = path.Length - 2;
                for (; i >= 0; i--)
                {
                    tr = tr.parent;
                    if (tr == null || tr.name != path[i]) break;
                }
                if (i < 0) return go;
            }
            return null;
        }

        internal bool m_Destroying;
        internal override void DestroyNow()
        {
            if (m_Destroying) return;
            m_Destroying = true;
            foreach (var child in transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in m_Components.ToArray()) c.DestroyComponent();
            m_Destroyed = true;
            if (transform.m_Parent != null) transform.m_Parent.m_Children.Remove(transform);
            PlayerLoop.Unregister(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awakened;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }
        /// <summary>
        /// Read-only in this stub, unlike Unity, where a component's tag can also be set.
        /// </summary>
        public string tag { get { return m_GameObject.tag; } }

        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return m_GameObject.GetComponentInChildren(type, includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return m_GameObject.GetComponentsInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }

        internal override void DestroyNow()
        {
            if (this is Transform) m_GameObject.DestroyNow();
            else DestroyComponent();
        }
        internal void DestroyComponent()
        {
            if (m_Destroyed) return;
            if (m_Awakened && this is MonoBehaviour mb) PlayerLoop.Send(mb, "OnDestroy");
            PlayerLoop.StopCoroutines(this);
            m_Destroyed = true;
            if (!m_GameObject.m_Destroying) m_GameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        /// <summary>
        /// Only a flag in this stub: Unity sends OnEnable or OnDisable when it changes, and here
        /// nothing is called. A disabled behaviour still gets no Start or per-frame messages.
        /// </summary>
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine) { return PlayerLoop.StartCoroutine(this, routine); }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = PlayerLoop.FindMessage(GetType(), methodName);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal Func<bool> m_Wait;
        internal int m_SteppedFrame = -1;
        internal bool m_Done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class InspectorNameAttribute : Attribute { public InspectorNameAttribute(string displayName) { } }
}
