// Stand-in for Unity's player loop (UnityEngine): the host program or a test drives the scene one frame per call
// of Frame(): pending Starts, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, then the frame's destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<GameObject> s_Scene = new List<GameObject>();
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly Dictionary<string, MethodInfo> s_Messages = new Dictionary<string, MethodInfo>();

        public static bool QuitRequested { get; internal set; }

        // Runs one frame of `step` seconds of real time (game time advances by step * Time.timeScale); none after
        // Application.Quit().
        public static void Frame(float step = 1f / 30f)
        {
            if (QuitRequested) return;
            Time.Advance(step);
            RunPendingStarts();
            // Unity runs FixedUpdate on its own fixed timestep, zero or several times in a frame.
            // Here it runs at most once per frame, with the frame's scaled deltaTime, and not at
            // all while that is zero.
            if (Time.deltaTime > 0) Broadcast("FixedUpdate");
            Broadcast("Update");
            foreach (var co in s_Coroutines.ToArray())
                if (!co.m_Done && co.m_SteppedFrame != Time.frameCount) Step(co);
            s_Coroutines.RemoveAll(co => co.m_Done);
            Broadcast("LateUpdate");
            Event.current = new Event { type = EventType.Repaint };
            // OnGUI gets a single Repaint call per frame here, while Unity calls it several times
            // a frame, once for each GUI event, including Layout.
            Broadcast("OnGUI");
            Event.current = new Event();
            while (s_PendingDestroy.Count > 0)
            {
                var destroyed = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var o in destroyed) o.DestroyNow();
            }
            Input.EndFrame();
        }

        // Destroys every object in the scene at once and starts time again: a fresh scene for the next run or test.
        public static void Reset()
        {
            foreach (var go in s_Scene.ToArray()) if (go.transform.parent == null) go.DestroyNow();
            s_Scene.Clear();
            s_PendingStart.Clear();
            s_PendingDestroy.Clear();
            s_Coroutines.Clear();
            Time.Reset();
            QuitRequested = false;
        }

        internal static List<GameObject> SceneObjects() { return new List<GameObject>(s_Scene); }
        internal static void Register(GameObject go) { s_Scene.Add(go); }
        internal static void Unregister(GameObject go) { s_Scene.Remove(go); }
        internal static void QueueDestroy(Object o) { if (!s_PendingDestroy.Contains(o)) s_PendingDestroy.Add(o); }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            string key = type.FullName + "." + name;
            MethodInfo m;
            if (s_Messages.TryGetValue(key, out m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_Messages[key] = m;
            return m;
        }

        internal static void Send(MonoBehaviour mb, string message)
        {
            var m = FindMessage(mb.GetType(), message);
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, null);
                if (r is IEnumerator e) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static void Broadcast(string message)
        {
            foreach (var go in s_Scene.ToArray())
            {
                if (!go.IsRunning) continue;
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Started && mb.enabled && !mb.m_Destroyed && go.IsRunning) Send(mb, message);
            }
        }

        // Awake when a component is on an active object (added, instantiated or activated); its Start waits for the next frame.
        internal static void Awaken(Component c)
        {
            if (c.m_Awakened) return;
            c.m_Awakened = true;
            if (c is MonoBehaviour mb)
            {
                s_PendingStart.Add(mb);
                Send(mb, "Awake");
            }
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (nowActive)
            {
                foreach (var c in go.GetComponentsInChildren<Component>()) Awaken(c);
                return;
            }
            foreach (var c in go.GetComponentsInChildren<Component>(true)) StopCoroutines(c);
        }

        static void RunPendingStarts()
        {
            bool ran = true;
            while (ran)
            {
                ran = false;
                foreach (var mb in s_PendingStart.ToArray())
                {
                    if (mb.m_Destroyed) { s_PendingStart.Remove(mb); continue; }
                    if (!mb.enabled || !mb.gameObject.IsRunning) continue;
                    s_PendingStart.Remove(mb);
                    mb.m_Started = true;
                    Send(mb, "Start");
                    ran = true;
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(Component owner)
        {
            foreach (var co in s_Coroutines) if (co.m_Owner == (object)owner) co.m_Done = true;
        }

        // Runs a coroutine until its next wait: null waits a frame, WaitForSeconds game time, a WWW until it is done,
        // a Coroutine until it ends; a nested IEnumerator runs in place.
        static void Step(Coroutine co)
        {
            co.m_SteppedFrame = Time.frameCount;
            while (co.m_Stack.Count > 0)
            {
                if (co.m_Wait != null && !co.m_Wait()) return;
                co.m_Wait = null;
                var top = co.m_Stack.Peek();
                try
                {
                    if (!top.MoveNext()) { co.m_Stack.Pop(); continue; }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    return;
                }
                var current = top.Current;
                if (current is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                if (current is WaitForSeconds w) { float end = Time.time + w.m_Seconds; co.m_Wait = () => Time.time >= end; }
                else if (current is WWW www) co.m_Wait = () => www.isDone;
                else if (current is Coroutine other) co.m_Wait = () => other.m_Done;
                // Any other yielded value resumes on the next frame. Unity waits longer on some of
                // them, for example until an AsyncOperation completes.
                return;
            }
            co.m_Done = true;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            frameCount++;
            // Unity caps deltaTime at Time.maximumDeltaTime, but here a long step passes through
            // unchanged.
            deltaTime = step * timeScale;
            time += deltaTime;
        }
        internal static void Reset()
        {
            time = deltaTime = 0;
            timeScale = 1f;
        }
    }

    // Unity's Instantiate: the hierarchy is copied with its components' serialized fields; references into the
    // copied hierarchy point at the copies, other assets (materials, meshes, textures) are shared.
    static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<object, object>();
            var clone = CloneObject(original, map);
            foreach (var pair in map)
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, src.GetType(), map);
            clone.name = original.name + "(Clone)";
            if (clone.IsRunning) PlayerLoop.ActiveChanged(clone, true);
            return clone;
        }

        static GameObject CloneObject(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform, false);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.tag = src.tag;
            map[src] = go;
            var tr = go.transform;
            tr.localPosition = src.transform.localPosition;
            tr.localRotation = src.transform.localRotation;
            tr.localScale = src.transform.localScale;
            if (tr is RectTransform rt) rt.sizeDelta = ((RectTransform)src.transform).sizeDelta;
            map[src.transform] = tr;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.m_Children)
            {
                var cc = CloneObject(child.gameObject, map);
                cc.transform.m_Parent = tr;
                tr.m_Children.Add(cc.transform);
            }
            return go;
        }

        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                bool engine = t.Namespace != null && t.Namespace.StartsWith("UnityEngine");
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            object mapped;
            if (v is Object)
                return map.TryGetValue(v, out mapped) ? mapped : v;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (v is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(v.GetType());
                foreach (DictionaryEntry e in dict) copy.Add(e.Key, CopyValue(e.Value, map));
                return copy;
            }
            var type = v.GetType();
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false) || type.Namespace != null && type.Namespace.StartsWith("System")) return v;
            var clone = Activator.CreateInstance(type, true);
            CopyFields(v, clone, type, map);
            return clone;
        }
    }
}
