// A plain stand-in for the Unity engine, which is not rebuilt here: only the members that src/ calls,
// and FrameLoop, which does the engine's part (the scene's objects, their messages, input, scenes, quit).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed, keep;
        public string name { get; set; }

        /// <summary>
        /// Destroys at once, marking the object and calling OnDestroy on its components before
        /// returning, whereas Unity delays destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => FrameLoop.Destroy(obj);
        public static void DontDestroyOnLoad(Object target) => target.keep = true;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone is an empty GameObject with only the name, position and rotation; unlike
            // Unity, none of the original's components are copied.
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = position;
            clone.transform.localRotation = rotation;
            return clone;
        }

        // As in the engine, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => a?.destroyed != false ? b?.destroyed != false : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; } = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            FrameLoop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            FrameLoop.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            FrameLoop.repeats.Add((this, methodName, FrameLoop.time + time, repeatRate));
    }

    public class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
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

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        // Turns z degrees about z, then x about x, then y about y: the product qy * qx * qz.
        public static Quaternion Euler(float x, float y, float z)
        {
            double h = Math.PI / 360;
            double cx = Math.Cos(x * h), sx = Math.Sin(x * h), cy = Math.Cos(y * h), sy = Math.Sin(y * h), cz = Math.Cos(z * h), sz = Math.Sin(z * h);
            return new Quaternion((float)(cy * sx * cz + sy * cx * sz), (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz), (float)(cy * cx * cz + sy * sx * sz));
        }

        // The angles that Euler takes, read back from the rotation matrix (signed degrees).
        public Vector3 eulerAngles
        {
            get
            {
                double d = 180 / Math.PI;
                // Angles come out between -180 and 180 (x between -90 and 90), unlike Unity, which
                // gives them between 0 and 360.
                return new Vector3((float)(Math.Asin(Math.Clamp(2 * (w * x - y * z), -1, 1)) * d),
                    (float)(Math.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y)) * d),
                    (float)(Math.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z)) * d));
            }
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public enum KeyCode { Space = 32 }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static float mouseX, mouseY;

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        /// <summary>
        /// Any other axis name gives 0 here, whereas Unity throws an ArgumentException for an axis
        /// that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse X" ? mouseX : axisName == "Mouse Y" ? mouseY : 0;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    // The engine's part, run by the player (example/) or a test from one thread: Frame runs one frame.
    public static class FrameLoop
    {
        public static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(MonoBehaviour target, string method, float next, float rate)> repeats = new();
        internal static string sceneToLoad;
        internal static float time;

        public static IReadOnlyList<GameObject> Objects => objects;

        // Input for the next frame.
        public static void KeyDown(KeyCode key) => Input.keysDown.Add(key);

        public static void MoveMouse(float x, float y)
        {
            Input.mouseX = x;
            Input.mouseY = y;
        }

        public static void Frame(float deltaTime)
        {
            string scene = Interlocked.Exchange(ref sceneToLoad, null);
            if (scene != null && Scenes.TryGetValue(scene, out var build))
            {
                objects.Where(o => !o.keep).ToList().ForEach(Destroy);
                build();
            }
            else if (scene != null)
            {
                Debug.LogError($"Scene '{scene}' couldn't be loaded");
            }
            time += deltaTime;
            Time.deltaTime = deltaTime;
            foreach (var component in objects.ToList().SelectMany(o => o.components.ToList()).Where(c => !c.destroyed))
            {
                if (!component.started)
                {
                    component.started = true;
                    Call(component, "Start");
                }
                Call(component, "Update");
            }
            repeats.RemoveAll(r => r.target.destroyed);
            for (int i = 0; i < repeats.Count; i++)
            {
                var r = repeats[i];
                if (time < r.next) continue;
                repeats[i] = (r.target, r.method, r.next + r.rate, r.rate);
                Call(r.target, r.method);
            }
            Input.keysDown.Clear();
            MoveMouse(0, 0);
        }

        public static void Quit()
        {
            foreach (var component in objects.SelectMany(o => o.components).ToList()) Call(component, "OnApplicationQuit");
            objects.ToList().ForEach(Destroy);
        }

        internal static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject && objects.Remove(gameObject))
            {
                foreach (var component in gameObject.components)
                {
                    component.destroyed = true;
                    Call(component, "OnDestroy");
                }
            }
        }

        // Calls a message such as Awake or Update by name, as the engine does, and logs what it throws.
        internal static void Call(Component component, string method)
        {
            try
            {
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // Called from socket threads too, so it only records the name: the next frame loads the scene.
        public static void LoadScene(string sceneName) => FrameLoop.sceneToLoad = sceneName;
    }
}

namespace UnityEngine.UIElements { }
