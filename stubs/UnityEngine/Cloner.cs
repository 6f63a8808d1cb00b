// Stand-in for the Unity engine: what Instantiate does. The whole tree is copied, each component
// made by its constructor and then given the original's fields. A reference to an object inside
// the copied tree (in a field, a List<> or an array, or as a delegate's target) points at its copy;
// anything outside stays shared. Lists, arrays and [Serializable] classes of the game (UnityEvents
// too) are copied, as Unity's serialisation copies them; other references stay shared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Cloner
    {
        private sealed class Same : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position) where T : Object
        {
            if (original == null)
                throw new ArgumentException("The object to instantiate is null or destroyed.", nameof(original));
            var map = new Dictionary<object, object>(new Same());
            GameObject source = original is GameObject g ? g : (original as Component)?.m_gameObject;
            if (source == null)
            {
                // A plain object (a ScriptableObject, a material): a copy of its fields.
                var copy = (Object)Engine.Create(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map);
                copy.m_name = original.m_name + "(Clone)";
                return (T)copy;
            }

            var pairs = new List<(Component from, Component to)>();
            GameObject root = null;
            Engine.Run(() =>
            {
                root = CopyTree(source, map, pairs);
                foreach ((Component from, Component to) in pairs)
                    CopyFields(from, to, typeof(Component), map);
                root.m_name = source.m_name + "(Clone)";
                root.m_transform.Link(parent);
                if (position.HasValue)
                {
                    root.m_transform.position = position.Value;
                }
                else if (parent == null || worldPositionStays)
                {
                    // Where the original is in the world.
                    Vector3 above = parent == null ? Vector3.one : parent.lossyScale;
                    Vector3 lossy = source.m_transform.lossyScale;
                    root.m_transform.m_localScale = new Vector3(lossy.x / above.x, lossy.y / above.y, lossy.z / above.z);
                    root.m_transform.position = source.m_transform.position;
                }
                foreach ((Component _, Component to) in pairs)
                    to.Attached();
                Engine.Awaken(root);
            });
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject from, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            Transform t = from.m_transform;
            Transform tc;
            if (t is RectTransform r)
            {
                tc = new RectTransform
                {
                    m_anchorMin = r.m_anchorMin, m_anchorMax = r.m_anchorMax, m_pivot = r.m_pivot,
                    m_anchoredPosition = r.m_anchoredPosition, m_sizeDelta = r.m_sizeDelta,
                };
            }
            else
            {
                tc = new Transform();
            }
            tc.m_localPosition = t.m_localPosition;
            tc.m_localScale = t.m_localScale;
            var to = new GameObject(from.m_name, tc) { m_active = from.m_active, layer = from.layer };
            map[from] = to;
            map[t] = tc;
            foreach (Component c in from.m_components)
            {
                if (c is Transform)
                    continue;
                var copy = (Component)Engine.Create(c.GetType());
                copy.m_gameObject = to;
                to.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in t.m_children)
            {
                GameObject childCopy = CopyTree(child.m_gameObject, map, pairs);
                childCopy.m_transform.m_parent = tc;
                tc.m_children.Add(childCopy.m_transform);
            }
            return to;
        }

        // Every field declared below the given base class (whose fields are the engine's own).
        private static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
        {
            // Unlike Unity, whose Instantiate copies only serialised fields (public ones and those
            // marked SerializeField), this stub copies every instance field, private and
            // non-serialised ones included. A dictionary field of a component therefore ends up
            // shared with the original, and a delegate field is retargeted, where Unity would
            // leave such a field as the copy's constructor set it.
            for (Type t = from.GetType(); t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                    f.SetValue(to, Copy(f.GetValue(from), map));
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null)
                return null;
            if (map.TryGetValue(value, out object mapped))
                return mapped;
            Type type = value.GetType();
            if (type.IsValueType || value is string || value is Object)
                return value;
            if (value is Delegate d)
            {
                Delegate result = null;
                foreach (Delegate one in d.GetInvocationList())
                    result = Delegate.Combine(result, one.Target != null && map.TryGetValue(one.Target, out object target)
                        ? Delegate.CreateDelegate(one.GetType(), target, one.Method)
                        : one);
                return result;
            }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value)
                    copy.Add(Copy(item, map));
                return copy;
            }
            // .NET's own collections (dictionaries, sets) are [Serializable] too, and stay shared.
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal))
            {
                object copy = FormatterServices.GetUninitializedObject(type);
                map[value] = copy;
                CopyFields(value, copy, typeof(object), map);
                return copy;
            }
            return value;
        }
    }
}
