// Stand-in for the Unity engine, a host that can't be had here: the few members the plug-in and
// the game stand-in use, with Unity's names, so that the plug-in's code can run.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class MonoBehaviour : Object
    {
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T { name = name };
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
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

    /// <summary>The host's clock; the host sets it.</summary>
    public static class Time
    {
        public static float time { get; set; }
    }
}
