// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: only the members that
// the plug-in calls, plus GameObject.StartEngine and RunFrame for the game's part. Objects (made on the
// main thread only), scene loads, rotations, the frame loop and the main thread's synchronization
// context work for real; GUI.Label prints its text on the console, the stand-in's screen.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            lock (GameObject.live) GameObject.live.Remove(obj as GameObject);
        }

        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).keep = true;
    }

    public class MonoBehaviour : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal bool keep;
        readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        static Thread mainThread;
        static readonly FrameContext frameContext = new FrameContext();

        public GameObject()
        {
            if (Thread.CurrentThread != mainThread)
                throw new InvalidOperationException("GameObjects can be made on the main thread only.");
            lock (live) live.Add(this);
        }

        /// <summary>
        /// Not a Unity API: makes the calling thread the engine's main thread, as the engine's start
        /// does, with a synchronization context whose posts run at the start of the next frame.
        /// </summary>
        public static void StartEngine()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(frameContext);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Not a Unity API: runs one frame as the engine does: what was posted to the main thread,
        /// then FixedUpdate and OnGUI, found by name on the components of every live object.
        /// </summary>
        public static void RunFrame()
        {
            frameContext.RunPosted();
            GameObject[] objects;
            lock (live) objects = live.ToArray();
            foreach (var name in new[] { "FixedUpdate", "OnGUI" })
                foreach (var o in objects)
                    foreach (var c in o.components)
                        c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
        }
    }

    sealed class FrameContext : SynchronizationContext
    {
        readonly List<Action> posted = new List<Action>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (posted) posted.Add(() => d(state));
        }

        internal void RunPosted()
        {
            Action[] due;
            lock (posted)
            {
                due = posted.ToArray();
                posted.Clear();
            }
            foreach (var action in due)
                action();
        }
    }

    public class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.Euler(0, 0, 0);

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            var v = N.Vector3.Transform(new N.Vector3(direction.x, direction.y, direction.z), N.Quaternion.Inverse(rotation.q));
            return new Vector3(v.X, v.Y, v.Z);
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
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        /// <summary>Turns z degrees about z, then x about x, then y about y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { q = N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad) };

        /// <summary>The angles that Euler takes, each in degrees 0..360.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                // Numerics matrices act on row vectors: m.Mij is entry (j, i) of the rotation.
                var m = N.Matrix4x4.CreateFromQuaternion(q);
                return new Vector3(Degrees(Math.Asin(-Math.Max(-1, Math.Min(1, m.M32)))),
                    Degrees(Math.Atan2(m.M31, m.M33)), Degrees(Math.Atan2(m.M12, m.M22)));
            }
        }

        static float Degrees(double radians) => (float)((radians * 180 / Math.PI + 360) % 360);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public const float Rad2Deg = (float)(180 / Math.PI);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public static class GUI
    {
        public static void Label(Rect position, string text) => Console.WriteLine(text);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Ends every live object that DontDestroyOnLoad did not mark.</summary>
        public static void LoadScene(string sceneName)
        {
            lock (GameObject.live) GameObject.live.RemoveAll(o => !o.keep);
        }
    }
}
