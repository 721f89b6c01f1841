// Stand-in for the Unity engine (UnityEngine core): objects, components, coroutines, logging,
// screen, application and input, with only the members that the scripts call. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Takes a GameObject out of the loaded objects and stops its coroutines. The host calls
        /// OnDestroy first, as the player does.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Only a GameObject is handled, and it leaves the list at once; Unity also destroys a
            // passed component, and it does so at the end of the frame.
            if (obj is GameObject go)
            {
                go.m_Destroyed = true;
                lock (GameObject.s_All)
                {
                    GameObject.s_All.Remove(go);
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            GameObject[] all;
            lock (GameObject.s_All)
            {
                all = GameObject.s_All.Where(go => includeInactive || go.activeSelf).ToArray();
            }
            return all.OfType<T>().Concat(all.SelectMany(go => go.GetComponents<T>())).ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal bool m_Destroyed;
        private readonly List<Component> m_Components = new List<Component>();

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            lock (s_All)
            {
                s_All.Add(this);
            }
        }

        public GameObject() : this("New Game Object") { }

        public T AddComponent<T>() where T : Component
        {
            // No Awake runs here; Unity calls Awake on an added MonoBehaviour at once when its
            // object is active, while this host calls it later.
            var component = (T)Activator.CreateInstance(typeof(T));
            component.gameObject = this;
            component.name = name;
            m_Components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return GetComponents<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return m_Components.OfType<T>().ToArray();
        }

        public void SetActive(bool value)
        {
            // Only the flag changes; Unity also calls OnEnable or OnDisable on the object's
            // behaviours.
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.m_Stopped = true;
        }
    }

    public class YieldInstruction
    {
        internal virtual bool keepWaiting { get { return false; } }
    }

    public class WaitForSeconds : YieldInstruction
    {
        private readonly double m_Until;

        public WaitForSeconds(float seconds)
        {
            // The wait is timed from construction; Unity's WaitForSeconds is timed from when it is
            // yielded, and it uses scaled game time.
            m_Until = Coroutine.s_Clock.Elapsed.TotalSeconds + seconds;
        }

        internal override bool keepWaiting { get { return Coroutine.s_Clock.Elapsed.TotalSeconds < m_Until; } }
    }

    /// <summary>
    /// No time scale here, so real time and game time are the same.
    /// </summary>
    public class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float time) : base(time) { }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Set by whoever does the work: the web request, or the host for a scene.
        /// </summary>
        public bool isDone { get; set; }

        internal override bool keepWaiting { get { return !isDone; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        private readonly MonoBehaviour m_Owner;
        private readonly IEnumerator m_Routine;
        internal bool m_Stopped;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            lock (s_Running)
            {
                s_Running.Add(coroutine);
            }
            // Runs to its first yield at once, as Unity does.
            coroutine.MoveNext();
            return coroutine;
        }

        /// <summary>
        /// Host hook, once a frame: steps each coroutine whose wait is over; null waits one frame.
        /// </summary>
        public static void StepAll()
        {
            Coroutine[] running;
            lock (s_Running)
            {
                s_Running.RemoveAll(c => c.m_Stopped || c.m_Owner.gameObject.m_Destroyed);
                running = s_Running.ToArray();
            }
            foreach (var coroutine in running)
            {
                // Only keepWaiting is checked, and Coroutine keeps the base false, so yielding
                // another coroutine waits one frame; Unity waits until that coroutine ends.
                var wait = coroutine.m_Routine.Current as YieldInstruction;
                if (!coroutine.m_Stopped && (wait == null || !wait.keepWaiting))
                {
                    coroutine.MoveNext();
                }
            }
        }

        private void MoveNext()
        {
            try
            {
                m_Stopped |= !m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                m_Stopped = true;
                Debug.LogException(e);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpaceAttribute : Attribute
    {
        public SpaceAttribute() { }
        public SpaceAttribute(float height) { }
    }

    /// <summary>
    /// Writes to the output and appends to Player.log in Application.persistentDataPath.
    /// </summary>
    public static class Debug
    {
        private static readonly object s_Lock = new object();

        public static void Log(object message)
        {
            Write(message == null ? "Null" : message.ToString());
        }

        public static void LogError(object message)
        {
            Write(message == null ? "Null" : message.ToString());
        }

        public static void LogException(Exception exception)
        {
            Write(exception.ToString());
        }

        private static void Write(string line)
        {
            lock (s_Lock)
            {
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(Application.persistentDataPath, "Player.log"), line + Environment.NewLine);
            }
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Cos(float f) { return (float)Math.Cos(f); }

        public static float Sin(float f) { return (float)Math.Sin(f); }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Zero until SetResolution is called; Unity reports the actual window size.
        /// </summary>
        public static int width { get; private set; }
        public static int height { get; private set; }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Stand-in record of what OpenURL was asked to open: no browser here.
        /// </summary>
        public static readonly List<string> openedURLs = new List<string>();

        public static bool isPlaying { get { return true; } }

        /// <summary>
        /// The Version of the build file.
        /// </summary>
        public static string version
        {
            get { return typeof(Application).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion; }
        }

        /// <summary>
        /// PERSISTENT_DATA_PATH when set, else ~/.config/unity3d/Velsalio; made when missing.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Velsalio");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void OpenURL(string url)
        {
            lock (openedURLs)
            {
                openedURLs.Add(url);
            }
        }
    }

    public enum KeyCode
    {
        Tab = 9,
    }

    public static class Input
    {
        /// <summary>
        /// Host hook: the keys pressed in this frame.
        /// </summary>
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return keysDown.Contains(key);
        }
    }
}
