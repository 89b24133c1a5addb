// Stand-in for the part of the Unity player loop that the scripts rely on: the scene's objects,
// Awake/OnEnable/Start/Update/OnDisable/OnDestroy, coroutines on simulated time, deferred Destroy,
// Instantiate, and a SynchronizationContext whose posts run on the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    internal static class World
    {
        private static readonly List<GameObject> s_Roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static readonly FrameSynchronizationContext Context = new FrameSynchronizationContext();
        internal static float Time;

        /// <summary>How far the float sum of frame steps may fall short of a due time (1 ms).</summary>
        internal const float TimeTolerance = 1e-3f;
        internal static int Frame;

        internal static void AddRoot(GameObject go) => s_Roots.Add(go);

        internal static void RemoveRoot(GameObject go) => s_Roots.Remove(go);

        internal static List<GameObject> Roots => s_Roots;

        internal static List<GameObject> AllGameObjects()
        {
            var all = new List<GameObject>();
            foreach (GameObject root in s_Roots.ToArray()) Collect(root, all);
            return all;
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.m_Children) Collect(child.gameObject, into);
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            return c;
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, "Awake");
            }

            if (!mb.m_Destroyed && !mb.m_OnEnableCalled && mb.gameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        private static void Sleep(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Call(mb, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (!wasActive && now) Activate(go);
            else if (wasActive && !now) Deactivate(go);
        }

        private static void Activate(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.m_Destroyed) Wake(mb);
            }

            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (child.gameObject.activeSelf) Activate(child.gameObject);
            }
        }

        private static void Deactivate(GameObject go)
        {
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
            }

            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) Sleep(mb);
            }
        }

        private static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!s_Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                s_Methods[(type, method)] = info;
            }

            if (info == null) return;
            try
            {
                // The return value is dropped, so a Start or other message declared to return
                // IEnumerator builds its iterator but never runs its body. Unity runs such a Start
                // as a coroutine.
                info.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.gameObject.name}' is inactive!");
                return null;
            }

            var co = new Coroutine { m_Routine = routine, m_Owner = owner };
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        private static void Advance(Coroutine co)
        {
            try
            {
                if (!co.m_Routine.MoveNext())
                {
                    co.m_Done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                co.m_Done = true;
                Debug.LogException(e);
                return;
            }

            co.m_ResumeFrame = Frame + 1;
            // Any yield other than WaitForSeconds resumes on the next frame here, including a
            // nested IEnumerator, a Coroutine or a WaitUntil. Unity waits for the nested routine
            // or the condition.
            co.m_ResumeTime = co.m_Routine.Current is WaitForSeconds wait ? Time + wait.m_Seconds : 0f;
        }

        /// <summary>
        /// One frame: posted continuations, Start, Update, coroutines, then destroys. A coroutine whose
        /// owner was destroyed or deactivated is dropped here before it can resume.
        /// </summary>
        internal static void Step(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Frame++;
            Time += deltaTime;
            Context.RunPending();

            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Destroyed && mb.m_Awoken && !mb.m_Started && mb.gameObject.activeInHierarchy)
                {
                    mb.m_Started = true;
                    Call(mb, "Start");
                }
            }

            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Destroyed && mb.m_Started && mb.gameObject.activeInHierarchy) Call(mb, "Update");
            }

            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.gameObject.activeInHierarchy) co.m_Done = true;
                else if (Frame >= co.m_ResumeFrame && Time >= co.m_ResumeTime - TimeTolerance) Advance(co);
            }
            s_Coroutines.RemoveAll(co => co.m_Done);

            ProcessDestroys();
            Input.EndFrame();
        }

        internal static bool HasPendingWork => Context.HasPending || s_DestroyQueue.Count > 0;

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj != null && !s_DestroyQueue.Contains(obj)) s_DestroyQueue.Add(obj);
        }

        private static void ProcessDestroys()
        {
            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
            s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            // A component other than a MonoBehaviour passed here is neither removed nor marked
            // destroyed. Unity's Destroy removes such a component, a Transform excepted.
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go);
                Transform parent = go.transform.parent;
                if (parent != null) parent.m_Children.Remove(go.transform);
                else RemoveRoot(go);
                DestroyTree(go);
            }
            else if (obj is MonoBehaviour mb)
            {
                Sleep(mb);
                if (mb.m_Awoken) Call(mb, "OnDestroy");
                mb.m_Destroyed = true;
                mb.gameObject.m_Components.Remove(mb);
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.m_Children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_Awoken) Call(mb, "OnDestroy");
                c.m_Destroyed = true;
            }
            go.m_Destroyed = true;
        }

        /// <summary>Destroys every object at once and starts the clock again.</summary>
        internal static void Reset()
        {
            foreach (GameObject root in s_Roots.ToArray()) DestroyNow(root);
            s_Roots.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_DestroyQueue.Clear();
            Context.Clear();
            Time = 0f;
            Frame = 0;
            Input.EndFrame();
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original is Component component ? component.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated.");

            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component src) CopyFields(src, pair.Value, map);
            }

            copy.transform.SetParent(parent, false);
            copy.SetActive(source.activeSelf);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            Type[] types = source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var go = new GameObject(source.name, types) { layer = source.layer, tag = source.tag };
            go.m_ActiveSelf = parent != null && source.activeSelf;
            go.transform.SetParent(parent, false);
            map[source] = go;
            map[source.transform] = go.transform;

            foreach (Component c in source.m_Components)
            {
                if (!(c is Transform) && !c.m_Destroyed) map[c] = CreateComponent(go, c.GetType());
            }

            foreach (Transform child in source.transform.m_Children) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        /// <summary>The fields Unity serializes: public or [SerializeField], not readonly or [NonSerialized].</summary>
        internal static List<FieldInfo> SerializedFields(Type type)
        {
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))) fields.Add(f);
                }
            }
            return fields;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                // A UnityEvent field gets a fresh, empty event, so listeners set in the inspector
                // are lost on the copy. Unity's Instantiate keeps those persistent listeners.
                case Events.UnityEventBase e:
                    return Activator.CreateInstance(e.GetType());
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    return newArray;
                // Other reference values, such as a List or a serializable class, are shared
                // between source and copy here. Unity's Instantiate gives the copy its own deep
                // copy of them.
                default:
                    return value;
            }
        }
    }

    /// <summary>Runs posted continuations (the scripts' async methods) on the next frame.</summary>
    internal sealed class FrameSynchronizationContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback, object)> m_Queue = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue) m_Queue.Enqueue((d, state));
        }

        internal bool HasPending
        {
            get { lock (m_Queue) return m_Queue.Count > 0; }
        }

        internal void Clear()
        {
            lock (m_Queue) m_Queue.Clear();
        }

        internal void RunPending()
        {
            int count;
            lock (m_Queue) count = m_Queue.Count;
            for (int i = 0; i < count; i++)
            {
                (SendOrPostCallback callback, object state) item;
                lock (m_Queue) item = m_Queue.Dequeue();
                try
                {
                    item.callback(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
