// Stand-in for UnityEngine: no engine, only the object model VoidFleetCap touches. Instantiate
// clones a component onto its own GameObject and Transform; a destroyed object compares equal
// to null, as in Unity.
using System;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return this == o as Object; }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            Object clone = (Object)original.MemberwiseClone();
            Component c = clone as Component;
            if (c != null)
            {
                c.gameObject = new GameObject();
                c.transform = new Transform();
                c.transform.parent = parent;
            }
            return (T)clone;
        }

        /// <summary>
        /// This stub marks the object dead at once, so it compares equal to null right after the
        /// call; Unity delays the actual destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) obj.destroyed = true;
        }
    }

    public class GameObject : Object { }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform;

        public Component()
        {
            gameObject = new GameObject();
            transform = this as Transform ?? new Transform();
        }
    }

    public class Transform : Component
    {
        public Transform parent;
    }

    public class MonoBehaviour : Component { }

    public static class Mathf
    {
        public static int Min(int a, int b) { return a < b ? a : b; }
    }
}
