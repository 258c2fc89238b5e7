// Stand-in for the Unity engine (UnityEngine.dll), which is not rebuilt here. It holds only the
// members the library calls, and EngineLoop, which does the engine's own part: a test or the
// example calls RunFrame for each frame and Quit at the end; nothing runs frames on its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2
    }

    public enum RuntimePlatform
    {
        Android = 11,
        LinuxPlayer = 13
    }

    public class Object
    {
        public HideFlags hideFlags;

        /// <summary>
        /// No scenes are loaded here, so every object already lives for the whole run.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public static class Application
    {
        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }

        /// <summary>
        /// The StreamingAssets folder beside the running program.
        /// </summary>
        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }
    }

    /// <summary>
    /// Reads a local file: a "file:///" prefix, as PomeloTimerManager puts before an absolute
    /// path, or a plain path. The read is done when the constructor returns.
    /// </summary>
    public class WWW : IDisposable
    {
        public bool isDone;
        public string error;
        public string text;

        public WWW(string url)
        {
            string path = url.StartsWith("file:///") ? url.Substring("file:///".Length) : url;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            isDone = true;
        }

        public void Dispose()
        {
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// The engine's frame loop. A component's Start runs before its first Update; a Start that
    /// returns IEnumerator runs as a coroutine, each yield waiting one frame. Messages are found by
    /// name, private ones too, and an exception in one is logged, as the engine does.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        internal static void Add(MonoBehaviour component)
        {
            lock (components)
            {
                components.Add(component);
            }
        }

        public static void RunFrame()
        {
            MonoBehaviour[] all;
            lock (components)
            {
                all = components.ToArray();
            }
            foreach (IEnumerator coroutine in coroutines.ToArray())
            {
                if (!Step(coroutine))
                {
                    coroutines.Remove(coroutine);
                }
            }
            foreach (MonoBehaviour component in all)
            {
                if (started.Add(component) && SendMessage(component, "Start") is IEnumerator coroutine && Step(coroutine))
                {
                    coroutines.Add(coroutine);
                }
            }
            foreach (MonoBehaviour component in all)
            {
                SendMessage(component, "Update");
            }
        }

        /// <summary>
        /// Sends OnApplicationQuit to every component.
        /// </summary>
        public static void Quit()
        {
            MonoBehaviour[] all;
            lock (components)
            {
                all = components.ToArray();
            }
            foreach (MonoBehaviour component in all)
            {
                SendMessage(component, "OnApplicationQuit");
            }
        }

        private static bool Step(IEnumerator coroutine)
        {
            try
            {
                return coroutine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }

        private static object SendMessage(MonoBehaviour component, string name)
        {
            MethodInfo method = component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
                return null;
            }
        }
    }
}
