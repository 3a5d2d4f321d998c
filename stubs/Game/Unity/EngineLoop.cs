/*
 * Stand-in for the engine's player loop: the scene's objects, Time, WaitForSeconds, coroutines
 * and frames. Each frame advances the clocks, calls Update on every enabled component of every
 * active scene object, then resumes the coroutines. UnloadLevel destroys every scene object that
 * is not kept by DontDestroyOnLoad and stops the level's coroutines. Asset objects (registered
 * with AssetAPI) are outside the scene: they get no Update and are not found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public class WaitForSeconds
    {
        public float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public static class EngineLoop
    {
        public const float FrameTime = 0.02f;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Routine> s_routines = new List<Routine>();
        private static readonly HashSet<GameObject> s_assets = new HashSet<GameObject>();

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static int s_frame;

        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public bool InLevel;
            public int StartFrame;
            public float ResumeAt;
        }

        /// <summary>Live objects in the scene, in creation order (asset hierarchies left out).</summary>
        public static IEnumerable<GameObject> SceneObjects() =>
            Objects.ToArray().Where(g => !s_assets.Contains(g.transform.root.gameObject));

        /// <summary>Takes a root object out of the scene, as an asset.</summary>
        public static void MakeAsset(GameObject root) => s_assets.Add(root);

        /// <summary>
        /// A blank placeholder prefab: a root with an Animator and those named children, each
        /// with a Renderer ("a/b" puts b under a); it is an asset, outside the scene.
        /// </summary>
        public static GameObject CreatePlaceholder(string name, IEnumerable<string> children)
        {
            var root = new GameObject(name);
            root.AddComponent<Animator>();
            foreach (string child in children)
            {
                Transform parent = root.transform;
                foreach (string part in child.Split('/'))
                {
                    Transform next = parent.Find(part) ?? new GameObject(part).transform;
                    if (next.parent == null) { next.gameObject.AddComponent<Renderer>(); next.SetParent(parent, false); }
                    parent = next;
                }
            }
            MakeAsset(root);
            return root;
        }

        /// <summary>Runs frames of FrameTime for that many seconds.</summary>
        public static void Run(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / FrameTime); i < n; i++) Frame();
        }

        public static void Frame()
        {
            s_frame++;
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            foreach (GameObject go in SceneObjects())
            {
                foreach (Component c in go.Components.ToArray())
                    if (go.activeInHierarchy && c is Behaviour b && b.enabled && c != null) SendMessage(c, "Update");
            }
            foreach (Routine r in s_routines.ToArray())
                if (r.StartFrame != s_frame && Time.time >= r.ResumeAt) Step(r);
            s_routines.RemoveAll(r => r.Stack.Count == 0);
        }

        /// <summary>Starts a coroutine; it runs to its first yield at once, as in Unity.</summary>
        public static void StartCoroutine(IEnumerator routine, bool inLevel)
        {
            var r = new Routine { InLevel = inLevel, StartFrame = s_frame };
            r.Stack.Push(routine);
            Step(r);
            if (r.Stack.Count > 0) s_routines.Add(r);
        }

        public static void UnloadLevel()
        {
            s_routines.RemoveAll(r => r.InLevel);
            foreach (GameObject go in SceneObjects().Where(g => g.transform.parent == null && !g.Persistent))
                Object.Destroy(go);
        }

        private static void Step(Routine r)
        {
            try
            {
                while (r.Stack.Count > 0)
                {
                    IEnumerator top = r.Stack.Peek();
                    if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { r.Stack.Push(nested); continue; }
                    if (top.Current is WaitForSeconds wait) r.ResumeAt = Time.time + wait.m_Seconds - FrameTime / 2;
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Game] coroutine failed: {e}");
                r.Stack.Clear();
            }
        }

        /// <summary>Calls a message method such as Update on a component, as the engine does.</summary>
        internal static void SendMessage(Component component, string message)
        {
            MethodInfo m = FindMessage(component.GetType(), message);
            if (m == null) return;
            try { m.Invoke(component, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Game] {m.DeclaringType.Name}.{message} threw: {e.InnerException}"); }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, message), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(Component) && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_messages[(type, message)] = found;
            }
        }
    }
}
