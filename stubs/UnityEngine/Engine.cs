// Stand-in for the Unity engine: its frame loop (Awake, Start, Update, coroutines, scene loading),
// and the Time, Input, Application and SceneManager members that the scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        // How each scene is built, by the name that SceneManager.LoadScene takes.
        public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        public static bool quit;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static string pendingScene;
        const float fixedDeltaTime = 0.02f;
        static float fixedTime;
        static bool loading;
        static readonly List<Component> toAwake = new List<Component>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        class Routine
        {
            public IEnumerator steps;
            public object wait;
            public float due;
        }

        public static bool loadPending => pendingScene != null;
        public static int runningCoroutines => routines.Count;

        // Keeps a prefab, and its children, out of the open scene: it is only instantiated.
        public static GameObject Prefab(GameObject prefab)
        {
            objects.Remove(prefab);
            foreach (Transform child in prefab.transform.children)
            {
                Prefab(child.gameObject);
            }
            return prefab;
        }

        public static void Frame(float deltaTime)
        {
            if (pendingScene != null)
            {
                Load();
            }
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            bool fixedStep = false;
            // Fixed steps are only counted: no FixedUpdate is sent, unlike Unity, and several
            // steps in one frame resume a WaitForFixedUpdate only once.
            while (fixedTime + fixedDeltaTime <= Time.time)
            {
                fixedTime += fixedDeltaTime;
                fixedStep = true;
            }
            var waiting = routines.ToList();
            // Only Start and Update are sent; Unity also sends LateUpdate, which this stub lacks.
            var behaviours = objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Send(behaviour, "Update");
            }
            foreach (Routine routine in waiting.Where(routines.Contains))
            {
                if (routine.wait is WaitForSeconds ? Time.time >= routine.due : !(routine.wait is WaitForFixedUpdate) || fixedStep)
                {
                    Step(routine);
                }
            }
            Input.keysDown.Clear();
        }

        static void Load()
        {
            foreach (GameObject o in objects)
            {
                // Old objects are only marked destroyed, and no OnDestroy is sent as Unity would.
                o.destroyed = true;
                o.components.ForEach(c => c.destroyed = true);
            }
            objects.Clear();
            routines.Clear();
            loading = true;
            scenes[pendingScene]();
            pendingScene = null;
            loading = false;
            // Awake reaches inactive objects too, where Unity waits until they are activated.
            foreach (Component component in toAwake.Where(c => objects.Contains(c.gameObject)))
            {
                Send(component, "Awake");
            }
            toAwake.Clear();
        }

        internal static void Awake(Component component)
        {
            if (loading)
            {
                toAwake.Add(component);
            }
            else
            {
                Send(component, "Awake");
            }
        }

        static void Send(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
        }

        internal static void StartCoroutine(IEnumerator steps)
        {
            var routine = new Routine { steps = steps };
            // Coroutines are tied to no behaviour, so deactivating an object does not stop its
            // coroutines, as it would in Unity.
            routines.Add(routine);
            Step(routine);
        }

        internal static void StopCoroutine(IEnumerator steps)
        {
            routines.RemoveAll(r => r.steps == steps);
        }

        static void Step(Routine routine)
        {
            bool more;
            try
            {
                more = routine.steps.MoveNext();
            }
            catch (Exception e)
            {
                Debug.Log(e);
                more = false;
            }
            if (!more)
            {
                routines.Remove(routine);
                return;
            }
            routine.wait = routine.steps.Current;
            if (routine.wait is WaitForSeconds wait)
            {
                routine.due = Time.time + wait.seconds;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>
    /// Only these two keys exist, unlike Unity's full set.
    /// </summary>
    public enum KeyCode
    {
        Escape,
        F5
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static bool GetKeyDown(KeyCode key)
        {
            return keysDown.Contains(key);
        }

        public static float GetAxisRaw(string axisName)
        {
            return axes.TryGetValue(axisName, out float value) ? value : 0;
        }

        // The player's typed input: a key down for one frame, an axis held until set again.
        public static void PressKey(KeyCode key)
        {
            keysDown.Add(key);
        }

        public static void SetAxis(string axisName, float value)
        {
            axes[axisName] = value;
        }
    }

    public static class Application
    {
        public static void Quit()
        {
            Engine.quit = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The open scene is replaced at the start of the next frame.
        public static void LoadScene(string sceneName)
        {
            Engine.pendingScene = sceneName;
        }
    }
}
