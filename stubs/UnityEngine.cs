// Stand-in for the Unity engine, which these machines lack: only the members the plug-in, the
// example and the tests use. No physics, rendering or networking; the host sets the clock and
// the server flag and sends the engine's messages itself.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static implicit operator bool(Object exists) => exists != null;
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // Runs the new component's Awake, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name };
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);

        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray()) Send(component, methodName);
        }

        static void Send(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
    }

    public class ScriptableObject : Object
    {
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

        public static Vector3 zero => new Vector3(0, 0, 0);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Time
    {
        public static float time { get; set; }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}
