// Stand-in for the engine's player loop: scenes of GameObjects stepped frame by frame, with the
// engine's message order (Awake/OnEnable, Start, FixedUpdate, Update, coroutines, LateUpdate,
// end of frame, destroy) and a game clock that only the frames advance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class StandInScene
    {
        public readonly string Name;
        internal readonly Action m_onEnter;
        internal readonly List<GameObject> m_objects = new List<GameObject>();
        internal StandInScene(string name, Action onEnter) { Name = name; m_onEnter = onEnter; }

        // Makes this the scene that new GameObjects go into and runs its enter callback.
        public void Enter()
        {
            StandInEngine.Current = this;
            m_onEnter?.Invoke();
        }
        public IReadOnlyList<GameObject> Objects => m_objects;
        public override string ToString() => Name;
    }

    public static class StandInEngine
    {
        public const float FixedStep = 0.02f;
        private const BindingFlags Msg = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static readonly StandInScene Persistent = new StandInScene("DontDestroyOnLoad", null);
        private static readonly List<StandInScene> s_scenes = new List<StandInScene>();
        private static StandInScene s_current;
        private static readonly HashSet<Component> s_awoken = new HashSet<Component>();
        private static readonly HashSet<Component> s_started = new HashSet<Component>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static double s_fixedDebt;
        private static StandInScene s_frameScene;

        public static bool Headless { get; set; }
        public static IReadOnlyList<StandInScene> Scenes => s_scenes;

        public static StandInScene Current
        {
            get
            {
                if (s_current == null)
                {
                    s_current = new StandInScene("Main", null);
                    s_scenes.Add(s_current);
                }
                return s_current;
            }
            set => s_current = value;
        }

        public static StandInScene CreateScene(string name, Action onEnter)
        {
            StandInScene s = new StandInScene(name, onEnter);
            s_scenes.Add(s);
            return s;
        }

        public static void Unload(StandInScene scene)
        {
            StandInScene was = s_current;
            scene.Enter();
            foreach (GameObject go in new List<GameObject>(scene.m_objects)) DestroyNow(go);
            s_scenes.Remove(scene);
            s_current = was == scene ? null : was;
            if (s_current != null && s_current != scene) s_current.m_onEnter?.Invoke();
        }

        // Unloads every scene; objects made persistent (the plug-in and its helpers) stay, and the
        // clock keeps running, as in one game process that leaves a world and loads another.
        public static void Reset()
        {
            foreach (StandInScene s in new List<StandInScene>(s_scenes)) Unload(s);
            s_scenes.Clear();
            s_current = null;
            FlushDestroys();
        }

        // One frame of the given game time. Each phase runs over every scene before the next
        // phase starts, behaviours ordered by DefaultExecutionOrder; a world scene is entered before
        // its behaviours run, persistent ones run in the world current when the frame began (the
        // one last entered or activated), as each world stands for a game process of its own.
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            s_fixedDebt += deltaTime;
            int fixedSteps = 0;
            // Every fixed step owed is run in this frame however large deltaTime is, so one long
            // frame gives many FixedUpdate calls; Unity instead limits the game time a single
            // frame may add through Time.maximumDeltaTime, which bounds the fixed steps per frame.
            while (s_fixedDebt >= FixedStep - 1e-6)
            {
                s_fixedDebt -= FixedStep;
                fixedSteps++;
            }
            StandInScene was = s_current;
            s_frameScene = was;
            Run("Start");
            for (int i = 0; i < fixedSteps; i++)
            {
                Time.InFixed = true;
                Run("FixedUpdate");
                Time.InFixed = false;
                Coroutines(Coroutine.Phase.Fixed);
            }
            Run("Update");
            Coroutines(Coroutine.Phase.Update);
            Run("LateUpdate");
            Coroutines(Coroutine.Phase.EndOfFrame);
            FlushDestroys();
            if (was != null && s_scenes.Contains(was)) was.Enter();
        }

        private static void Run(string message)
        {
            List<(StandInScene, Behaviour, int)> all = new List<(StandInScene, Behaviour, int)>();
            foreach (Behaviour b in Behaviours(Persistent)) all.Add((FrameWorld(), b, Order(b)));
            foreach (StandInScene s in new List<StandInScene>(s_scenes))
                foreach (Behaviour b in Behaviours(s)) all.Add((s, b, Order(b)));
            // A stable sort keeps scene and creation order within one execution order.
            List<(StandInScene, Behaviour, int)> sorted = new List<(StandInScene, Behaviour, int)>();
            foreach (var item in all)
            {
                int at = sorted.Count;
                while (at > 0 && sorted[at - 1].Item3 > item.Item3) at--;
                sorted.Insert(at, item);
            }
            foreach ((StandInScene scene, Behaviour b, int _) in sorted)
            {
                if (scene != null && s_current != scene)
                {
                    if (!s_scenes.Contains(scene)) continue;
                    scene.Enter();
                }
                if (!b.isActiveAndEnabled) continue;
                if (message == "Start")
                {
                    if (s_started.Add(b)) Send(b, "Start");
                }
                else if (s_started.Contains(b)) Send(b, message);
            }
        }

        private static int Order(Behaviour b) =>
            b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;

        private static List<Behaviour> Behaviours(StandInScene scene)
        {
            List<Behaviour> l = new List<Behaviour>();
            foreach (GameObject go in new List<GameObject>(scene.m_objects))
                Gather(go, l);
            return l;
        }

        private static void Gather(GameObject go, List<Behaviour> into)
        {
            if (go.m_destroyed) return;
            foreach (Component c in go.m_components)
                if (c is MonoBehaviour b && !c.m_destroyed) into.Add(b);
            foreach (Transform t in new List<Transform>(go.transform.m_children))
                Gather(t.gameObject, into);
        }

        private static StandInScene FrameWorld() => s_frameScene != null && s_scenes.Contains(s_frameScene) ? s_frameScene : null;

        private static void Coroutines(Coroutine.Phase phase)
        {
            FrameWorld()?.Enter();
            StepCoroutines(Persistent, phase);
            foreach (StandInScene s in new List<StandInScene>(s_scenes))
            {
                s.Enter();
                StepCoroutines(s, phase);
            }
        }

        private static void StepCoroutines(StandInScene scene, Coroutine.Phase phase)
        {
            foreach (Coroutine c in new List<Coroutine>(s_coroutines))
            {
                if (c.m_owner.gameObject == null || c.m_owner.gameObject.transform.root.gameObject.m_scene != scene) continue;
                if (c.m_done || c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; s_coroutines.Remove(c); continue; }
                c.Step(phase);
                if (c.m_done) s_coroutines.Remove(c);
            }
        }

        internal static void Started(Coroutine c) { s_coroutines.Add(c); }

        // Calls a message method by name on the component's type or its bases, as the engine does.
        internal static void Send(Component c, string message)
        {
            MethodInfo m = FindMessage(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(message, Msg | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_messages[(type, message)] = m;
            return m;
        }

        internal static void Register(GameObject go)
        {
            go.m_scene = Current;
            Current.m_objects.Add(go);
        }

        // Only root objects are listed in their scene; children are reached through their root.
        internal static void Reparent(GameObject go, StandInScene scene, bool isRoot)
        {
            go.m_scene?.m_objects.Remove(go);
            go.m_scene = scene ?? Current;
            if (isRoot) go.m_scene.m_objects.Add(go);
        }

        internal static void MoveToPersistent(GameObject root)
        {
            root.m_scene?.m_objects.Remove(root);
            root.m_scene = Persistent;
            if (!Persistent.m_objects.Contains(root)) Persistent.m_objects.Add(root);
        }

        internal static bool WasAwoken(Component c) => s_awoken.Contains(c);

        internal static void Added(Component c)
        {
            if (c.gameObject.activeInHierarchy) Wake(c);
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in new List<Component>(go.m_components)) Wake(c);
            foreach (Transform t in new List<Transform>(go.transform.m_children)) AwakeHierarchy(t.gameObject);
        }

        private static void Wake(Component c)
        {
            if (c is Transform || s_awoken.Contains(c) || c.m_destroyed) return;
            if (!(c is Behaviour)) { s_awoken.Add(c); return; }
            s_awoken.Add(c);
            Send(c, "Awake");
            if (((Behaviour)c).isActiveAndEnabled) Send(c, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            // Activation goes only through AwakeHierarchy, whose Wake returns early for behaviours
            // already in s_awoken, so an enabled behaviour that was awoken before gets no OnEnable
            // when its object is activated again here, unlike Unity, which sends OnEnable each
            // time the object becomes active.
            if (active) { AwakeHierarchy(go); return; }
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
                if (s_awoken.Contains(b) && b.enabled) Send(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b, bool now)
        {
            if (!s_awoken.Contains(b))
            {
                if (now) Wake(b);
                return;
            }
            Send(b, now ? "OnEnable" : "OnDisable");
        }

        internal static void QueueDestroy(Object o)
        {
            if (!s_destroyQueue.Contains(o)) s_destroyQueue.Add(o);
        }

        private static void FlushDestroys()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object o = s_destroyQueue[0];
                s_destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform t in new List<Transform>(go.transform.m_children)) DestroyNow(t.gameObject);
                foreach (Component c in new List<Component>(go.m_components)) DestroyComponent(c, go.activeInHierarchy);
                go.m_destroyed = true;
                go.transform.parent?.m_children.Remove(go.transform);
                go.m_scene?.m_objects.Remove(go);
            }
            else if (o is Transform tr) DestroyNow(tr.gameObject);
            else if (o is Component c) { DestroyComponent(c, c.gameObject.activeInHierarchy); c.gameObject.m_components.Remove(c); }
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.m_destroyed) return;
            if (c is Behaviour b && s_awoken.Contains(c))
            {
                if (active && b.enabled) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            if (c is MonoBehaviour mb) foreach (Coroutine co in mb.m_coroutines) co.m_done = true;
            c.m_destroyed = true;
            s_awoken.Remove(c);
            s_started.Remove(c);
        }

        internal static List<T> FindAll<T>() where T : Object
        {
            List<T> l = new List<T>();
            // Only the current scene and the persistent one are searched here, unlike Unity, whose
            // object search covers every loaded scene.
            Find(Current, l);
            Find(Persistent, l);
            return l;
        }

        private static void Find<T>(StandInScene scene, List<T> into) where T : Object
        {
            foreach (GameObject go in scene.m_objects)
            {
                if (go is T g && go.activeInHierarchy) into.Add(g);
                if (typeof(Component).IsAssignableFrom(typeof(T)))
                    foreach (Component c in go.GetComponentsInChildren<Component>())
                        if (c is T t && (!(c is Behaviour b) || b.enabled)) into.Add(t);
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public class CustomYieldInstruction : IEnumerator
    {
        /// <summary>
        /// keepWaiting has a default of false here, so a subclass that does not override it never
        /// waits; Unity declares keepWaiting abstract, so every subclass must supply it.
        /// </summary>
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly double m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartupAsDouble + time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < m_until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    // A running IEnumerator: `yield return null` resumes next frame's Update, WaitForSeconds after
    // that much game time, WaitForFixedUpdate after the next FixedUpdate, WaitForEndOfFrame after
    // LateUpdate, a nested IEnumerator or Coroutine when it has finished.
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private double m_waitUntil;
        private int m_startFrame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
            m_startFrame = -1;
        }

        internal void Step(Phase phase)
        {
            if (m_done) return;
            if (!Ready(phase)) return;
            m_wait = null;
            m_startFrame = Time.frameCount;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                m_wait = y;
                if (y is WaitForSeconds ws) m_waitUntil = Time.timeAsDouble + ws.m_seconds;
                return;
            }
            m_done = true;
        }

        private bool Ready(Phase phase)
        {
            switch (m_wait)
            {
                case null: return phase == Phase.Update && m_startFrame != Time.frameCount;
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForSeconds _: return phase == Phase.Update && Time.timeAsDouble >= m_waitUntil - 1e-9;
                case CustomYieldInstruction c: return phase == Phase.Update && !c.keepWaiting;
                case Coroutine other: return phase == Phase.Update && other.m_done;
                default: return phase == Phase.Update && m_startFrame != Time.frameCount;
            }
        }
    }
}
