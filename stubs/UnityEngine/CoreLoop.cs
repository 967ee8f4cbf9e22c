// Stand-in for the Unity engine: the player loop (FrameLoop, not a Unity API: runs, tests and the
// example step it), Time, coroutines and their yield instructions, Invoke, and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// This advances only by each Step's dt, not by wall-clock time as in Unity, so it moves in
        /// step with unscaledTime.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    // Done when isDone answers true; a subclass (a web request's operation) overrides isDone or
    // calls Complete (from any thread).
    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_done;
        public virtual bool isDone => m_done;
        protected internal void Complete() => m_done = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, Routine, Async }
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal Wait m_wait;
        internal int m_frame;
        internal float m_until;
        internal object m_on;
        internal bool m_done;
        internal Coroutine() { }
    }

    public static class FrameLoop
    {
        sealed class Invocation { public MonoBehaviour owner; public string method; public float at, rate; }

        static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Collider> s_colliders = new List<Collider>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        // Raised at the start of every frame, right before the OnGUI calls, and at the end of the frame.
        public static event Action FrameStarted, GuiFrameStarted, FrameEnded;

        public static IEnumerable<GameObject> AllGameObjects => s_gameObjects.Where(g => !g.m_destroyed).ToArray();
        internal static IEnumerable<Collider> AllColliders => s_colliders;

        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            // This is always the full dt. The stub has no Time.timeScale, so scaled and unscaled
            // time always move together, whereas Unity scales deltaTime.
            Time.deltaTime = dt;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            FrameStarted?.Invoke();

            foreach (var b in s_behaviours.ToArray())
                if (b.m_enabledState && !b.m_started && !b.m_destroyed) { b.m_started = true; Send(b, "Start"); }


            // No FixedUpdate message is sent and no physics step runs, although Unity calls
            // FixedUpdate at fixedDeltaTime intervals. Here fixedDeltaTime is only stored.
            Broadcast("Update");
            foreach (var co in s_coroutines.ToArray())
                if (!co.m_done && Ready(co)) Advance(co);
            foreach (var inv in s_invokes.ToArray())
            {
                if (!s_invokes.Contains(inv)) continue;
                if (Object.IsNull(inv.owner)) { s_invokes.Remove(inv); continue; }
                if (Time.time < inv.at) continue;
                if (inv.rate > 0f) inv.at += inv.rate; else s_invokes.Remove(inv);
                var m = Find(inv.owner.GetType(), inv.method);
                if (m == null) Debug.LogError($"Trying to Invoke method: {inv.owner.GetType().Name}.{inv.method} couldn't be called.");
                else Call(inv.owner, m);
            }
            Broadcast("LateUpdate");

            GuiFrameStarted?.Invoke();
            Broadcast("OnGUI");

            ProcessDestroys();
            FrameEnded?.Invoke();
        }

        // Destroys every live object at once (OnDestroy runs) and puts Time back to 0.
        public static void Reset()
        {
            foreach (var go in s_gameObjects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent == null) DestroyNow(go);
            foreach (var go in s_gameObjects.ToArray()) if (!go.m_destroyed) DestroyNow(go);
            s_gameObjects.Clear(); s_behaviours.Clear(); s_colliders.Clear();
            s_coroutines.Clear(); s_invokes.Clear(); s_destroy.Clear();
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = 0f;
            Time.frameCount = 0;
            Time.fixedDeltaTime = 0.02f;
        }

        static void Broadcast(string message)
        {
            foreach (var b in s_behaviours.ToArray())
                if (b.m_enabledState && b.m_started && !b.m_destroyed) Send(b, message);
        }

        // ---- registration and activation ----

        internal static void Register(GameObject go) => s_gameObjects.Add(go);
        internal static void Register(Component c)
        {
            if (c is MonoBehaviour b) s_behaviours.Add(b);
            else if (c is Collider col) s_colliders.Add(col);
        }

        // Brings a GameObject's behaviours (and its children's) in line with its active state:
        // Awake the first time they are active, OnEnable/OnDisable as they turn on or off.
        internal static void Refresh(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (var c in go.m_components.ToArray()) Refresh(c);
            foreach (var child in go.m_transform.m_children.ToArray()) Refresh(child.m_go);
        }

        internal static void Refresh(Component c)
        {
            if (c is not MonoBehaviour b || b.m_destroyed || b.m_go == null) return;
            if (!b.m_awake && b.m_go.activeInHierarchy)
            {
                b.m_awake = true;
                Send(b, "Awake");
                if (b.m_destroyed) return;
            }
            var active = b.m_go.activeInHierarchy;
            var want = active && b.m_enabled && b.m_awake;
            if (want != b.m_enabledState)
            {
                b.m_enabledState = want;
                Send(b, want ? "OnEnable" : "OnDisable");
            }
            if (!active) b.StopAllCoroutines();
        }

        // ---- messages ----

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_messages[(type, name)] = m;
        }

        internal static void Send(Object target, string message)
        {
            var m = Find(target.GetType(), message);
            if (m != null) Call(target, m);
        }

        static void Call(Object target, MethodInfo m)
        {
            try
            {
                var r = m.Invoke(target, null);
                // Here, any message or Invoke target that returns an IEnumerator is started as a
                // coroutine. Unity does this only for messages such as Start and reports an error
                // when Update or LateUpdate is written as a coroutine.
                if (r is IEnumerator e && target is MonoBehaviour b && !b.m_destroyed) b.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            owner.m_coroutines.Add(co);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            co.m_done = true;
            s_coroutines.Remove(co);
            co.m_owner?.m_coroutines.Remove(co);
        }

        static bool Ready(Coroutine co) => co.m_wait switch
        {
            Coroutine.Wait.Frame => Time.frameCount > co.m_frame,
            Coroutine.Wait.Seconds => Time.time >= co.m_until,
            Coroutine.Wait.Routine => ((Coroutine)co.m_on).m_done,
            Coroutine.Wait.Async => ((AsyncOperation)co.m_on).isDone,
            _ => true,
        };

        // Runs the coroutine to its next wait (or its end).
        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                var top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(co); return; }
                if (co.m_done) return;
                if (!more)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { Stop(co); return; }
                    continue;
                }
                co.m_frame = Time.frameCount;
                co.m_on = top.Current;
                switch (top.Current)
                {
                    case WaitForSeconds w: co.m_wait = Coroutine.Wait.Seconds; co.m_until = Time.time + w.m_Seconds; return;
                    case Coroutine c: co.m_wait = Coroutine.Wait.Routine; if (c.m_done) continue; return;
                    case AsyncOperation a: co.m_wait = Coroutine.Wait.Async; if (a.isDone) continue; return;
                    case IEnumerator nested: co.m_stack.Push(nested); continue;
                    default: co.m_wait = Coroutine.Wait.Frame; return;
                }
            }
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate) =>
            s_invokes.Add(new Invocation { owner = owner, method = method, at = Time.time + time, rate = rate });
        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            s_invokes.RemoveAll(i => i.owner == owner && i.method == method);

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float t) => s_destroy.Add((obj, Time.time + Mathf.Max(0f, t)));

        static void ProcessDestroys()
        {
            while (true)
            {
                var due = s_destroy.Where(d => d.at <= Time.time).ToList();
                if (due.Count == 0) return;
                s_destroy.RemoveAll(d => d.at <= Time.time);
                foreach (var d in due) if (!d.obj.m_destroyed) DestroyNow(d.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    Subtree(go, all);
                    foreach (var g in all)
                        foreach (var c in g.m_components.ToArray())
                            if (c is MonoBehaviour b && b.m_enabledState) { b.m_enabledState = false; Send(b, "OnDisable"); }
                    foreach (var g in all)
                    {
                        if (g.m_destroyed) continue;
                        foreach (var c in g.m_components.ToArray()) Kill(c);
                        g.m_destroyed = true;
                        s_gameObjects.Remove(g);
                    }
                    go.m_transform.DetachRaw();
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted; destroy its GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb && mb.m_enabledState) { mb.m_enabledState = false; Send(mb, "OnDisable"); }
                    Kill(c);
                    c.m_go?.m_components.Remove(c);
                    break;
                default:
                    if (obj is ScriptableObject) { Send(obj, "OnDisable"); Send(obj, "OnDestroy"); }
                    obj.m_destroyed = true;
                    break;
            }
        }

        static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var c in go.m_transform.m_children.ToArray()) Subtree(c.m_go, into);
        }

        static void Kill(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.m_awake) Send(b, "OnDestroy");
                b.StopAllCoroutines();
                s_invokes.RemoveAll(i => ReferenceEquals(i.owner, b));
                s_behaviours.Remove(b);
            }
            else if (c is Collider col) s_colliders.Remove(col);
            c.m_destroyed = true;
        }
    }
}
