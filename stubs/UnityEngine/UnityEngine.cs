// Stand-in for the Unity engine, which no registry serves: only the members the plugin calls, plus
// what the game stand-in (stubs/Game) needs to drive them. Nothing is rendered; GUI records what
// each OnGUI pass draws.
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
        private bool destroyed;

        public string name { get; set; }

        // As in Unity, only the main thread, the one that runs the frames, may destroy objects.
        public static void Destroy(Object obj)
        {
            if (Thread.CurrentThread != GameObject.mainThread) throw new InvalidOperationException("Destroy can only be called from the main thread");
            // Removal and the null compare take effect at once here, unlike Unity, which destroys
            // after the current Update loop; nor are a GameObject's components marked destroyed,
            // while Unity destroys them with it.
            if (obj is GameObject go)
            {
                lock (GameObject.scene) GameObject.scene.Remove(go);
            }
            else if (obj is Component component)
            {
                lock (component.gameObject.components) component.gameObject.components.Remove(component);
            }
            if (!ReferenceEquals(obj, null)) obj.destroyed = true;
        }

        // The host's way to list the scene.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only GameObjects are in the scene list, so a component type such as Transform gives
            // an empty array here, while Unity returns the loaded components of that type.
            lock (GameObject.scene) return GameObject.scene.OfType<T>().ToArray();
        }

        // As in Unity, a destroyed object compares equal to null.
        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => this == other as Object;

        public override int GetHashCode() => base.GetHashCode();
    }

    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal static Thread mainThread;

        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            lock (scene) scene.Add(this);
        }

        /// <summary>
        /// Unity gives a cube a BoxCollider, a MeshFilter and a MeshRenderer; here it gets a plain
        /// Collider and Renderer.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Collider>();
            go.AddComponent<Renderer>();
            return go;
        }

        public static GameObject Find(string name)
        {
            lock (scene) return scene.Find(go => go.name == name);
        }

        /// <summary>
        /// A tag that was never defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            lock (scene) return scene.Find(go => go.tag == tag);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            lock (components) components.Add(component);
            if (component is MonoBehaviour) Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            lock (components) return components.OfType<T>().FirstOrDefault();
        }

        // Calls the method on every MonoBehaviour of this object, private ones too.
        public void SendMessage(string methodName)
        {
            Component[] all;
            mainThread = Thread.CurrentThread;
            lock (components) all = components.ToArray();
            foreach (var component in all.OfType<MonoBehaviour>()) Invoke(component, methodName);
        }

        private static void Invoke(Component component, string methodName)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            component.GetType().GetMethod(methodName, flags, null, Type.EmptyTypes, null)?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Collider : Component { }

    public class Renderer : Component
    {
        public Material material { get; } = new Material();
    }

    public class Material : Object
    {
        public Color color { get; set; }
    }

    public class MonoBehaviour : Component { }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color blue => new Color(0, 0, 1, 1);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public static class Time
    {
        // Set by the host before each frame.
        public static float deltaTime { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        // Leaves out the maximum, as Unity's integer Range does.
        public static int Range(int min, int max)
        {
            lock (random) return random.Next(min, max);
        }
    }

    public static class GUI
    {
        private static List<string> drawing = new List<string>();
        private static int clicked = -1, typedInto = -1;
        private static string typed;

        // What the last pass drew, in order: "Kind: text".
        public static string[] Controls { get; private set; } = new string[0];

        // Input for the next pass: a click on control n, or text typed into field n.
        public static void Click(int n) => clicked = n;

        public static void Type(int n, string text)
        {
            typedInto = n;
            typed = text;
        }

        // Runs one OnGUI pass, which takes any pending input.
        public static void Pass(Action onGUI)
        {
            drawing = new List<string>();
            onGUI();
            Controls = drawing.ToArray();
            clicked = typedInto = -1;
        }

        public static bool Button(Rect position, string text) => Draw("Button", text) == clicked;

        public static void Box(Rect position, string text) => Draw("Box", text);

        public static void Label(Rect position, string text) => Draw("Label", text);

        public static string TextField(Rect position, string text)
        {
            if (drawing.Count == typedInto) text = typed;
            Draw("TextField", text);
            return text;
        }

        private static int Draw(string kind, string text)
        {
            drawing.Add(kind + ": " + text);
            return drawing.Count - 1;
        }
    }
}
