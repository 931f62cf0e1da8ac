// Stand-in for the Unity engine (not Unity itself): only the members the launcher and its host call, behaving as
// shared/DESIGN.md sets out. A GameObject made in code wakes (Awake, OnEnable) when it is activated or instantiated;
// the host builds its scene under an inactive root and activates it, as a scene load would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// Only the component types are copied, with default fields and no children; Unity clones
        /// the whole hierarchy with its field values.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            GameObject prefab = (GameObject)original;
            GameObject go = new GameObject(prefab.name, prefab.components.ConvertAll(c => c.GetType()).ToArray());
            go.Wake();
            return go;
        }

        /// <summary>
        /// Only a GameObject is destroyed here, and at once; Unity also destroys components and
        /// waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null) return;
            go.transform.parent = null;
            go.DestroyTree();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = (Transform)AddComponent(Array.Find(types, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform));
            foreach (Type t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T found) return found;
            return null;
        }

        public bool activeInHierarchy
        {
            get { return !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Deactivating clears the enabled flag without sending OnDisable, which Unity calls.
            if (value) Wake();
            else ForTree(b => b.enabledNow = false);
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                (c as MonoBehaviour)?.Enable();
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Wake();
        }

        internal void DestroyTree()
        {
            destroyed = true;
            foreach (Component c in components)
            {
                c.destroyed = true;
                if (c is MonoBehaviour b && b.awake) b.Send("OnDestroy");
            }
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyTree();
        }

        void ForTree(Action<MonoBehaviour> action)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour b) action(b);
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.ForTree(action);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = gameObject.transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform m_Parent;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent
        {
            get { return m_Parent; }
            set
            {
                m_Parent?.children.Remove(this);
                m_Parent = value;
                value?.children.Add(this);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Rect rect;
    }

    public class Canvas : Component { }

    public class Camera : Component { }

    public class MonoBehaviour : Component
    {
        internal bool awake, enabledNow;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine, this);
            PlayerLoop.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.done = true;
        }

        internal void Enable()
        {
            if (destroyed) return;
            if (!awake)
            {
                awake = true;
                Send("Awake");
            }
            if (enabledNow) return;
            enabledNow = true;
            Send("OnEnable");
            if (!PlayerLoop.starts.Contains(this)) PlayerLoop.starts.Add(this);
        }

        internal void Send(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }

    public class YieldInstruction
    {
        internal virtual bool Ready() { return true; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly IEnumerator m_Routine;
        readonly MonoBehaviour m_Owner;
        object m_Wait;
        internal bool done;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            m_Routine = routine;
            m_Owner = owner;
        }

        internal override bool Ready() { return done; }

        internal void Step()
        {
            if (done) return;
            if (m_Owner.destroyed || !m_Owner.gameObject.activeInHierarchy)
            {
                done = true;
                return;
            }
            if (m_Wait is YieldInstruction wait && !wait.Ready()) return;
            try
            {
                if (m_Routine.MoveNext()) m_Wait = m_Routine.Current;
                else done = true;
            }
            catch (Exception e)
            {
                done = true;
                Console.Error.WriteLine(e);
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        readonly DateTime m_Until;

        public WaitForSeconds(float seconds)
        {
            // Counts wall-clock time from construction; Unity counts scaled game time.
            m_Until = DateTime.Now.AddSeconds(seconds);
        }

        internal override bool Ready() { return DateTime.Now >= m_Until; }
    }

    // The host's side of the player loop.
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<MonoBehaviour> starts = new List<MonoBehaviour>();
        public static bool quit { get; internal set; }

        // One frame: Start for what woke since the last, then one step of each running coroutine.
        // False once Application.Quit was called or nothing is left to run.
        public static bool Update()
        {
            starts.RemoveAll(b => b.destroyed);
            foreach (MonoBehaviour b in starts.ToArray())
            {
                if (!b.gameObject.activeInHierarchy || quit) continue;
                starts.Remove(b);
                b.Send("Start");
            }
            foreach (Coroutine c in coroutines.ToArray())
                if (!quit) c.Step();
            coroutines.RemoveAll(c => c.done);
            return !quit && (coroutines.Count > 0 || starts.Exists(b => b.gameObject.activeInHierarchy));
        }

        public static void Reset()
        {
            coroutines.Clear();
            starts.Clear();
            quit = false;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class ScriptableObject : Object { }

    public class Font : Object { }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public enum RuntimePlatform { Android, IPhonePlayer }

    public static class Application
    {
        /// <summary>
        /// Settable here; in Unity these paths are read-only.
        /// </summary>
        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
        /// <summary>
        /// Always Android here; Unity reports the platform it runs on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }

        public static void Quit()
        {
            // Prints and sets the flag the player loop stops on, instead of ending the player.
            Console.WriteLine("Application.Quit");
            PlayerLoop.quit = true;
        }

        public static void OpenURL(string url)
        {
            // Prints the URL instead of opening it.
            Console.WriteLine("Application.OpenURL " + url);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Plain settable fields here; in Unity Screen.width and height are read-only.
        /// </summary>
        public static int width = 1280, height = 720;
    }

    public class Logger
    {
        public bool logEnabled = true;
    }

    public static class Debug
    {
        public static readonly Logger logger = new Logger();

        public static void Log(object message)
        {
            if (logger.logEnabled) Console.WriteLine("[log] " + message);
        }

        public static void LogError(object message)
        {
            if (logger.logEnabled) Console.WriteLine("[error] " + message);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
