// Stand-in for the Unity engine: the frame loop. The public class StandIn here is stand-in only
// (Unity has no such calls): the real engine runs frames by itself, here tests and the other
// stand-ins run them with StandIn.Frame, StandIn.Frames and StandIn.Reset. Engine (internal)
// keeps the live objects, the destroy queue, the coroutines, and calls the message methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>Stand-in only: drives the engine, which in the game runs by itself.</summary>
    public static class StandIn
    {
        /// <summary>
        /// Runs one frame: Time.frameCount, Time.time and Time.unscaledTime move on by deltaTime;
        /// then Start for each enabled behaviour on an active object that has not started yet (in
        /// creation order), Update, one step of each running coroutine, LateUpdate; then what
        /// Destroy queued is destroyed (OnDestroy runs). Components added during the frame start
        /// in the next one.
        /// </summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Engine.Run(() => Engine.Frame(deltaTime));
        }

        /// <summary>Runs Frame count times.</summary>
        public static void Frames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++)
                Frame(deltaTime);
        }

        /// <summary>
        /// Destroys every live object at once (OnDestroy runs for the awakened ones) and clears the
        /// coroutines and the destroy queue. Time is not rewound: module code keeps static timers
        /// across tests, so time only moves forward.
        /// </summary>
        public static void Reset()
        {
            Engine.Run(Engine.Reset);
        }
    }

    internal static class Engine
    {
        // Every object not yet destroyed, in creation order (the order Start runs in).
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // As in Unity, a message or coroutine that throws does not stop the others; what they threw
        // is collected and rethrown when the outermost engine call ends, so tests see it.
        private static readonly List<Exception> Errors = new List<Exception>();
        private static int _depth;

        internal static void Run(Action body)
        {
            _depth++;
            try
            {
                body();
            }
            catch when (_depth == 1)
            {
                // The engine call itself failed: that is what the caller sees.
                Errors.Clear();
                throw;
            }
            finally
            {
                _depth--;
            }
            if (_depth > 0 || Errors.Count == 0)
                return;
            Exception[] errors = Errors.ToArray();
            Errors.Clear();
            if (errors.Length == 1)
                ExceptionDispatchInfo.Capture(errors[0]).Throw();
            throw new AggregateException(errors);
        }

        // Components are made by the engine, so constructors may be private; they run before Awake.
        internal static object Create(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // The message methods are found by name, whatever their access, on the class or its bases.
        internal static void Send(Component component, string message)
        {
            if (!(component is MonoBehaviour))
                return;
            Type type = component.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null)
                return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException ?? e);
            }
        }

        internal static void Awake(Component component)
        {
            if (component.m_awake || component.m_destroyed)
                return;
            component.m_awake = true;
            Send(component, "Awake");
        }

        // Awake for every component not yet awake in the tree, where it is active in the hierarchy.
        internal static void Awaken(GameObject go)
        {
            if (go.m_destroyed || !go.activeInHierarchy)
                return;
            foreach (Component c in go.m_components.ToArray())
                if (go.activeInHierarchy)
                    Awake(c);
            foreach (Transform child in go.m_transform.m_children.ToArray())
                Awaken(child.m_gameObject);
        }

        private static bool Runs(MonoBehaviour b)
        {
            return !b.m_destroyed && b.m_gameObject != null && b.m_awake && b.enabled && b.m_gameObject.activeInHierarchy;
        }

        internal static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (Canvas canvas in Live.OfType<Canvas>().ToArray())
                canvas.Drive();
            // Only what exists now takes part in this frame.
            MonoBehaviour[] behaviours = Live.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.m_started && Runs(b))
                {
                    b.m_started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in behaviours)
                if (b.m_started && Runs(b))
                    Send(b, "Update");
            foreach (Coroutine co in Coroutines.ToArray())
            {
                // One started during this frame already ran to its first yield.
                if (co.m_frame != Time.frameCount)
                    Step(co);
            }
            Coroutines.RemoveAll(co => co.m_done);
            foreach (MonoBehaviour b in behaviours)
                if (b.m_started && Runs(b))
                    Send(b, "LateUpdate");
            DestroyQueued();
        }

        internal static void Reset()
        {
            Coroutines.Clear();
            // OnDestroy may make or destroy further objects; a few passes take those too.
            for (int pass = 0; pass < 10 && (Live.Count > 0 || DestroyQueue.Count > 0); pass++)
            {
                foreach (Object o in Live.ToArray())
                {
                    if (o is GameObject go && go.m_transform.m_parent == null)
                        DestroyNow(go);
                    else if (!(o is GameObject) && !(o is Component c && c.m_gameObject != null))
                        DestroyNow(o);
                }
                DestroyQueued();
            }
            Live.Clear();
            DestroyQueue.Clear();
            Coroutines.Clear();
        }

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed || DestroyQueue.Contains(obj))
                return;
            DestroyQueue.Add(obj);
        }

        private static void DestroyQueued()
        {
            while (DestroyQueue.Count > 0)
            {
                Object next = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                DestroyNow(next);
            }
            Live.RemoveAll(o => o.m_destroyed);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
                return;
            if (obj is GameObject go)
            {
                // OnDestroy for the whole tree first, while it is still whole; then it is gone.
                SendOnDestroy(go);
                MarkDestroyed(go);
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                go.m_transform.m_parent = null;
            }
            else if (obj is Component component && component.m_gameObject != null)
            {
                // A Transform goes only with its GameObject, as in Unity.
                if (component is Transform)
                    return;
                if (component.m_awake)
                    Send(component, "OnDestroy");
                component.m_destroyed = true;
                component.m_gameObject.m_components.Remove(component);
            }
            else
            {
                if (obj is Component loose && loose.m_awake)
                    Send(loose, "OnDestroy");
                obj.m_destroyed = true;
            }
        }

        private static void SendOnDestroy(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
                if (c.m_awake && !c.m_destroyed)
                    Send(c, "OnDestroy");
            foreach (Transform child in go.m_transform.m_children.ToArray())
                SendOnDestroy(child.m_gameObject);
        }

        private static void MarkDestroyed(GameObject go)
        {
            go.m_destroyed = true;
            foreach (Component c in go.m_components)
                c.m_destroyed = true;
            foreach (Transform child in go.m_transform.m_children)
                MarkDestroyed(child.m_gameObject);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                throw new ArgumentNullException(nameof(routine));
            // As in Unity, an inactive object runs no coroutine.
            if (owner.m_destroyed || owner.m_gameObject == null || !owner.m_gameObject.activeInHierarchy)
                return null;
            var co = new Coroutine(owner, routine, Time.frameCount);
            // It runs to its first yield at once; then one step a frame.
            Run(() => Step(co));
            if (!co.m_done)
                Coroutines.Add(co);
            return co;
        }

        // Any yielded value, null included, waits one frame. It stops with its behaviour or when its
        // object is no longer active.
        private static void Step(Coroutine co)
        {
            if (co.m_done)
                return;
            if (co.m_owner.m_destroyed || !co.m_owner.m_gameObject.activeInHierarchy)
            {
                co.m_done = true;
                return;
            }
            try
            {
                if (!co.m_routine.MoveNext())
                    co.m_done = true;
            }
            catch (Exception e)
            {
                co.m_done = true;
                Errors.Add(e);
            }
        }
    }
}
