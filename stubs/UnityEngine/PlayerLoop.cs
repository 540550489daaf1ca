// Stand-in for the part of Unity's player that runs a scene: the component messages in
// Unity's order (Awake and OnEnable on activation, Start before the first Update, then Update,
// LateUpdate and OnGUI each frame, OnDisable and OnDestroy on Destroy; on quit OnApplicationQuit,
// then OnDisable to all, then OnDestroy) and Time. The host program and the tests call it; the
// project never does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();

        /// <summary>Runs at the start of each frame, before Start and Update (input, network receive).</summary>
        public static event Action EarlyUpdate;

        /// <summary>Runs after LateUpdate (network send).</summary>
        public static event Action PostLateUpdate;

        /// <summary>Runs each [RuntimeInitializeOnLoadMethod] of the given load type in the assembly.</summary>
        public static void RunLoadMethods(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            foreach (Type type in assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && attribute.loadType == loadType) method.Invoke(null, null);
                }
            }
        }

        /// <summary>One frame: advances Time by <paramref name="deltaTime"/> and sends the messages.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            InputSystem.InputFeed.BeginFrame();
            EarlyUpdate?.Invoke();

            Behaviour[] frame = Ordered();
            foreach (Behaviour behaviour in frame)
            {
                if (behaviour.Awoken && !behaviour.Started && behaviour.isActiveAndEnabled && !behaviour.IsDestroyed)
                {
                    behaviour.Started = true;
                    Send(behaviour, "Start");
                }
            }

            // No FixedUpdate step runs in this loop, whereas Unity calls FixedUpdate zero or more
            // times each frame, on its fixed timestep, before Update.
            Broadcast(frame, "Update");
            Broadcast(frame, "LateUpdate");
            PostLateUpdate?.Invoke();

            foreach (Event guiEvent in Event.TakeFrameEvents())
            {
                Event.current = guiEvent;
                GUI.BeginPass(guiEvent.type == EventType.Repaint);
                Broadcast(frame, "OnGUI");
            }

            GUI.BeginPass(false);
            Event.current = null;
            FlushDestroyed();
        }

        /// <summary>Quits: OnApplicationQuit to every behaviour, then OnDisable to every one, then the scene is torn down.</summary>
        public static void Quit()
        {
            Behaviour[] all = Ordered();
            Broadcast(all, "OnApplicationQuit", started: false);
            foreach (Behaviour behaviour in all) Disable(behaviour);
            Reset();
        }

        /// <summary>Destroys the whole scene at once and restarts the clock (a fresh run).</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in GameObject.All.ToArray())
            {
                if (gameObject.transform.parent == null) DestroyNow(gameObject);
            }

            foreach (Behaviour behaviour in Behaviours.ToArray()) DestroyNow(behaviour);
            Behaviours.Clear();
            PendingDestroy.Clear();
            Time.Reset();
            InputSystem.InputFeed.Reset();
        }

        /// <summary>
        /// OrderBy is stable, so behaviours with equal execution order always run in the order they
        /// registered; Unity makes no such promise.
        /// </summary>
        private static Behaviour[] Ordered() =>
            Behaviours.Where(b => !b.IsDestroyed).OrderBy(b => OrderOf(b.GetType())).ToArray();

        private static int OrderOf(Type type)
        {
            if (!Orders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                Orders[type] = order;
            }

            return order;
        }

        private static void Broadcast(Behaviour[] behaviours, string message, bool started = true)
        {
            foreach (Behaviour behaviour in behaviours)
            {
                if (!behaviour.IsDestroyed && (!started || behaviour.Started) && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, message);
                }
            }
        }

        internal static void Register(Behaviour behaviour) => Behaviours.Add(behaviour);

        /// <summary>Awake, then OnEnable when enabled, for a component on an active object.</summary>
        internal static void Awaken(Component component)
        {
            if (!(component is Behaviour behaviour) || behaviour.IsDestroyed) return;
            if (!behaviour.Awoken)
            {
                behaviour.Awoken = true;
                Send(behaviour, "Awake");
            }

            if (behaviour.isActiveAndEnabled && !behaviour.EnableSent && !behaviour.IsDestroyed)
            {
                behaviour.EnableSent = true;
                Send(behaviour, "OnEnable");
            }
        }

        /// <summary>Wakes every component under an object that has just become active.</summary>
        internal static void Activate(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (Component component in root.Components.ToArray()) Awaken(component);
            foreach (Transform child in root.transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf) Activate(child.gameObject);
            }
        }

        private static void Deactivate(GameObject root)
        {
            foreach (Component component in root.Components.ToArray()) Disable(component);
            foreach (Transform child in root.transform.Children.ToArray()) Deactivate(child.gameObject);
        }

        private static void Disable(Component component)
        {
            if (component is Behaviour behaviour && behaviour.EnableSent)
            {
                behaviour.EnableSent = false;
                Send(behaviour, "OnDisable");
            }
        }

        internal static void HierarchyChanged(GameObject gameObject, bool wasActive)
        {
            bool active = gameObject.activeInHierarchy;
            if (active && !wasActive) Activate(gameObject);
            else if (!active && wasActive) Deactivate(gameObject);
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (behaviour.enabled) Awaken(behaviour);
            else Disable(behaviour);
        }

        internal static void QueueDestroy(Object target)
        {
            if (!PendingDestroy.Contains(target)) PendingDestroy.Add(target);
        }

        private static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object target = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyNow(target);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (ReferenceEquals(target, null) || target.IsDestroyed) return;
            switch (target)
            {
                case GameObject gameObject:
                    foreach (Transform child in gameObject.transform.Children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component component in gameObject.Components.ToArray())
                    {
                        if (!(component is Transform)) DestroyNow(component);
                    }

                    gameObject.transform.parent?.Children.Remove(gameObject.transform);
                    gameObject.transform.IsDestroyed = true;
                    gameObject.IsDestroyed = true;
                    GameObject.All.Remove(gameObject);
                    break;
                // A Transform is skipped here with no message, whereas Unity refuses to destroy a
                // Transform and logs an error.
                case Transform _:
                    return;
                case Component component:
                    Disable(component);
                    if (component is Behaviour behaviour)
                    {
                        Behaviours.Remove(behaviour);
                        if (behaviour.Awoken) Send(behaviour, "OnDestroy");
                    }

                    component.IsDestroyed = true;
                    component.gameObject.Components.Remove(component);
                    break;
                default:
                    target.IsDestroyed = true;
                    break;
            }
        }

        /// <summary>Calls a message method by name, as Unity does; an exception is logged, not thrown.</summary>
        private static void Send(Behaviour behaviour, string message)
        {
            MethodInfo method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type current = type; current != null && method == null && current != typeof(Behaviour); current = current.BaseType)
            {
                method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }

            Messages[(type, message)] = method;
            return method;
        }
    }

    /// <summary>
    /// Only two of Unity's load types are present; Unity also has AfterAssembliesLoaded,
    /// BeforeSplashScreen and SubsystemRegistration.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    /// <summary>Stand-in for Unity's Time: the clock the player loop advances.</summary>
    public static class Time
    {
        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime => (float)unscaledTimeAsDouble;

        public static double unscaledTimeAsDouble { get; private set; }

        internal static void Advance(float delta)
        {
            // This stub has no timeScale, so deltaTime always equals unscaledDeltaTime and time
            // keeps pace with unscaledTime. Nor is delta capped by maximumDeltaTime. In Unity,
            // deltaTime and time are scaled by Time.timeScale and capped.
            deltaTime = unscaledDeltaTime = delta;
            time += delta;
            unscaledTimeAsDouble += delta;
        }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = time = 0f;
            unscaledTimeAsDouble = 0d;
        }
    }
}
