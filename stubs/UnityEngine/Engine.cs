// Stand-in for Unity's player loop, lifecycle calls, Instantiate cloning, Time, Input, Cursor, Screen, Physics and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Object> s_objects = new List<Object>();
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<Object> s_destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        public static IEnumerable<GameObject> Roots => s_gameObjects.Where(g => !g.m_destroyed && g.transform.m_parent is null).ToArray();

        public static void Press(KeyCode key) { Input.s_next.Add(key); }

        public static void Hold(KeyCode key, bool held)
        {
            if (held && Input.s_held.Add(key)) Input.s_next.Add(key);
            if (!held) Input.s_held.Remove(key);
        }

        /// <summary>
        /// Tick runs no FixedUpdate and no physics step. Unity's player loop calls FixedUpdate on
        /// its fixed timestep before Update.
        /// </summary>
        public static void Tick(float deltaSeconds)
        {
            // Here deltaTime always equals unscaledDeltaTime, and time grows by exactly the
            // argument. There is no Time.timeScale. Unity scales deltaTime and time by timeScale
            // and caps deltaTime at maximumDeltaTime.
            Time.deltaTime = Time.unscaledDeltaTime = deltaSeconds;
            Time.time += deltaSeconds;
            Time.unscaledTime += deltaSeconds;
            Time.frameCount++;
            Input.s_down = Input.s_next;
            Input.s_next = new HashSet<KeyCode>();
            MonoBehaviour[] live = Behaviours();
            foreach (MonoBehaviour b in live)
            {
                if (!b.m_started && b.isActiveAndEnabled && !b.m_destroyed)
                {
                    b.m_started = true;
                    Lifecycle.Call(b, "Start");
                }
            }
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started && b.isActiveAndEnabled && !b.m_destroyed) Lifecycle.Call(b, "Update");
            }
            StepCoroutines(false);
            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.m_started && b.isActiveAndEnabled && !b.m_destroyed) Lifecycle.Call(b, "LateUpdate");
            }
            Canvas.ForceUpdateCanvases();
            StepCoroutines(true);
            FlushDestroyed();
            Input.s_down = new HashSet<KeyCode>();
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Behaviours()) Lifecycle.Call(b, "OnApplicationQuit");
            Reset();
        }

        public static void Reset()
        {
            foreach (GameObject root in Roots) DestroyNow(root);
            foreach (Object o in s_objects.ToArray()) o.m_destroyed = true;
            s_objects.Clear();
            s_gameObjects.Clear();
            s_destroyQueue.Clear();
            s_coroutines.Clear();
            // Unscaled time runs from the process's start, so statics that keep it stay valid for a next world.
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Input.s_held.Clear();
            Input.s_next.Clear();
            Input.s_down.Clear();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Screen.width = 1920;
            Screen.height = 1080;
        }

        internal static MonoBehaviour[] Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in s_gameObjects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                {
                    if (c is MonoBehaviour b && b.m_enabled && !b.m_destroyed) list.Add(b);
                }
            }
            return list.ToArray();
        }

        internal static void FlushDestroyed()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object[] batch = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Lifecycle.ActivationChanged(go, false);
                var all = new List<GameObject>();
                Lifecycle.Collect(go, all);
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.m_components.ToArray())
                    {
                        if (c.m_awoken && !c.m_destroyed) Lifecycle.Call(c, "OnDestroy");
                        c.m_destroyed = true;
                    }
                    g.m_destroyed = true;
                    s_gameObjects.Remove(g);
                }
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                StopCoroutines(c => c.m_owner.m_destroyed);
            }
            else if (obj is Component comp)
            {
                // Destroying a Transform does nothing here and logs nothing. Unity also refuses,
                // but it logs an error telling the caller to destroy the GameObject instead.
                if (comp is Transform) return;
                if (comp.m_enabledNotified)
                {
                    comp.m_enabledNotified = false;
                    Lifecycle.Call(comp, "OnDisable");
                }
                if (comp.m_awoken) Lifecycle.Call(comp, "OnDestroy");
                comp.m_destroyed = true;
                comp.m_gameObject?.m_components.Remove(comp);
                StopCoroutines(c => ReferenceEquals(c.m_owner, comp));
            }
            else
            {
                obj.m_destroyed = true;
                s_objects.Remove(obj);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            co.m_frame = Time.frameCount;
            Step(co);
            return co;
        }

        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                bool ready;
                if (endOfFrame) ready = co.m_wait is WaitForEndOfFrame;
                else if (co.m_frame == Time.frameCount || co.m_wait is WaitForEndOfFrame) ready = false;
                else if (co.m_wait is WaitForSeconds) ready = Time.time >= co.m_resumeAt;
                else if (co.m_wait is Coroutine inner) ready = inner.m_done;
                else ready = true;
                if (!ready) continue;
                co.m_frame = Time.frameCount;
                Step(co);
            }
        }

        internal static void StopCoroutines(Predicate<Coroutine> match)
        {
            foreach (Coroutine co in s_coroutines.FindAll(match)) Finish(co);
        }

        private static void Finish(Coroutine co)
        {
            co.m_done = true;
            s_coroutines.Remove(co);
        }

        private static void Step(Coroutine co)
        {
            while (co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    Finish(co);
                    return;
                }
                if (!moved) { co.m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = y;
                if (y is WaitForSeconds w) co.m_resumeAt = Time.time + w.m_seconds;
                return;
            }
            Finish(co);
        }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            MethodInfo m;
            Type type = c.GetType();
            lock (s_methods)
            {
                if (!s_methods.TryGetValue((type, method), out m))
                {
                    for (Type t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                    {
                        m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    s_methods[(type, method)] = m;
                }
            }
            if (m == null) return;
            try
            {
                // The return value is dropped, so an IEnumerator Start or other IEnumerator
                // message never runs its body here. Unity runs an IEnumerator Start as a
                // coroutine.
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(type.Name + "." + method + ": " + e.InnerException);
            }
        }

        internal static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.m_children.ToArray()) Collect(child.gameObject, into);
        }

        internal static void Wake(Component c)
        {
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Call(c, "Awake");
            }
            if (c is Behaviour b && b.m_enabled && !b.m_enabledNotified && !b.m_destroyed && b.gameObject.activeInHierarchy)
            {
                b.m_enabledNotified = true;
                Call(b, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c.m_destroyed) continue;
                    if (active && g.activeInHierarchy) Wake(c);
                    else if (!active && c.m_enabledNotified)
                    {
                        c.m_enabledNotified = false;
                        Call(c, "OnDisable");
                    }
                }
            }
        }

        internal static void SetEnabledState(Behaviour b, bool enabled)
        {
            if (enabled) Wake(b);
            else if (b.m_enabledNotified)
            {
                b.m_enabledNotified = false;
                Call(b, "OnDisable");
            }
        }

        internal static RectTransform EnsureRect(GameObject go)
        {
            Transform old = go.transform;
            if (old is RectTransform rt) return rt;
            rt = new RectTransform { m_gameObject = go, m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale };
            rt.m_parent = old.m_parent;
            if (old.m_parent is object) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children.AddRange(old.m_children);
            foreach (Transform child in old.m_children) child.m_parent = rt;
            rt.m_awoken = old.m_awoken;
            go.m_components[0] = rt;
            old.m_destroyed = true;
            return rt;
        }
    }

    internal static class Cloner
    {
        // As Unity's Instantiate: a field whose value is not serialized (a delegate, an event, a plain class
        // without [Serializable]) keeps the clone's own value.
        private static readonly object Keep = new object();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, bool pose = false, Vector3 position = default, Quaternion rotation = default)
        {
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var pairs = new List<(Component, Component)>();
                GameObject root = Tree(source, map, pairs);
                root.name = source.name + "(Clone)";
                var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                foreach ((Component from, Component to) in pairs) CopyFields(from, to, map, seen);
                if (parent == null) parent = null;
                root.transform.m_parent = parent;
                parent?.m_children.Add(root.transform);
                if (pose) { root.transform.position = position; root.transform.rotation = rotation; }
                else if (worldPositionStays && parent is object)
                {
                    root.transform.position = source.transform.position;
                    root.transform.rotation = source.transform.rotation;
                }
                if (root.activeInHierarchy) Lifecycle.ActivationChanged(root, true);
                return map[original];
            }
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>(), new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject Tree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            map[source] = go;
            map[source.transform] = go.transform;
            pairs.Add((source.transform, go.transform));
            foreach (Component c in source.m_components.Skip(1))
            {
                if (c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                go.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in source.transform.m_children)
            {
                if (child.m_destroyed) continue;
                GameObject cc = Tree(child.gameObject, map, pairs);
                cc.transform.m_parent = go.transform;
                go.transform.m_children.Add(cc.transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every instance field without [NonSerialized] is copied, including
                        // private, readonly and auto-property backing fields. Unity's Instantiate
                        // copies only serialized fields: public ones or those marked
                        // [SerializeField], never readonly ones. So a clone here can carry state
                        // that Unity would leave at the clone's own initial value.
                        if (!f.IsDefined(typeof(NonSerializedAttribute), false)) list.Add(f);
                    }
                }
                return s_fields[type] = list.ToArray();
            }
        }

        private static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        private static bool Plain(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || (type.Namespace ?? "").StartsWith("System")) return true;
            lock (s_plain)
            {
                if (s_plain.TryGetValue(type, out bool plain)) return plain;
                s_plain[type] = true;
            }
            bool result = Fields(type).All(f => f.FieldType.IsValueType && Plain(f.FieldType));
            lock (s_plain) s_plain[type] = result;
            return result;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                object value = Convert(f.GetValue(from), map, seen);
                if (!ReferenceEquals(value, Keep)) f.SetValue(to, value);
            }
        }

        private static object Convert(object value, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            if (value is null || value is string) return value;
            if (value.GetType().IsValueType)
            {
                if (Plain(value.GetType())) return value;
                CopyFields(value, value, map, seen);
                return value;
            }
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Delegate || value is Events.UnityEventBase) return Keep;
            if (seen.TryGetValue(value, out object done)) return done;
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                seen[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    object item = Convert(array.GetValue(i), map, seen);
                    copy.SetValue(ReferenceEquals(item, Keep) ? null : item, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                seen[value] = list;
                foreach (object item in (IList)value)
                {
                    object c = Convert(item, map, seen);
                    list.Add(ReferenceEquals(c, Keep) ? null : c);
                }
                return list;
            }
            if (value is IEnumerable) return Keep;
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System"))
            {
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
                seen[value] = copy;
                CopyFields(value, copy, map, seen);
                return copy;
            }
            return Keep;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// frameCount is internal here, so game code cannot read it. Unity exposes Time.frameCount
        /// publicly.
        /// </summary>
        internal static int frameCount { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> s_next = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return s_held.Contains(key) || s_down.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen width and height are plain settable values that start at 1920 by 1080 and are
        /// restored by Engine.Reset. Unity's are read-only and report the actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public static Func<Vector3, Vector3, float, int, RaycastHit[]> Raycaster;

        /// <summary>
        /// queryTriggerInteraction is ignored, and hits come only from the Raycaster delegate; with
        /// none set this returns 0. Unity queries the physics scene and honours the trigger
        /// setting.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = Raycaster?.Invoke(origin, direction, maxDistance, layerMask);
            if (hits == null) return 0;
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("[Error] " + message); }
    }
}
