// Stand-in for the Unity engine: UnityEngine.Object, with Instantiate and the null test of a destroyed object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // Clones the object's GameObject with its children: each component is made fresh, its public
        // fields copied, and a reference into the cloned tree points at the clone.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            Clone(source, null, map).transform.position = position;
            foreach (var pair in map)
            {
                if (pair.Key is Component component && !(component is Transform))
                {
                    // Only public fields are copied; Unity also copies private fields marked
                    // SerializeField.
                    foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        object value = field.GetValue(component);
                        if (value is Object reference && map.TryGetValue(reference, out Object cloned))
                        {
                            value = cloned;
                        }
                        field.SetValue(pair.Value, value);
                    }
                }
            }
            foreach (Component component in map.Values.OfType<Component>())
            {
                Engine.Awake(component);
            }
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            // A clone keeps the source's name, where Unity appends "(Clone)".
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.transform.position = source.transform.position;
            copy.transform.SetParent(parent);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components.Where(c => !(c is Transform)))
            {
                map[component] = copy.Add((Component)Activator.CreateInstance(component.GetType()));
            }
            foreach (Transform child in source.transform.children)
            {
                Clone(child.gameObject, copy.transform, map);
            }
            return copy;
        }

        /// <summary>
        /// Inactive objects are included, unlike Unity's default, which finds only active ones.
        /// </summary>
        public static T[] FindObjectsOfType<T>()
        {
            return Engine.objects.SelectMany(o => o.components).OfType<T>().ToArray();
        }

        public static T FindObjectOfType<T>()
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        static bool Alive(Object o)
        {
            return !ReferenceEquals(o, null) && !o.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            return Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object o)
        {
            return Alive(o);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
