// Stand-in for the Unity engine, which can't be had here: only the members that the plug-in
// calls, plus GameObject.AddComponent for the host that loads it. Nothing is drawn.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        /// <summary>False for null or for an object that was destroyed, as the engine does.</summary>
        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

        public static void DestroyImmediate(Object obj) => obj.destroyed = true;
    }

    public class MonoBehaviour : Object
    {
    }

    public class GameObject : Object
    {
        public string name;

        public GameObject(string name) => this.name = name;

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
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

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }
}
