// Stand-in for the Unity engine: Object.Instantiate's copying. A GameObject is cloned with its
// children and components; fields are copied (lists, arrays and the script's own classes deeply,
// references into the original hierarchy pointing to the clone's counterparts); Awake runs on
// the clones once the whole copy stands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly object Keep = new object();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var source = original is Component comp ? comp.m_go : original as GameObject;
            if (source == null)
            {
                var copy = original is Material mat ? new Material(mat) : (Object)Create(original.GetType());
                map[original] = copy;
                if (!(copy is Material)) CopyFields(original, copy, map, 0);
                copy.m_name = original.m_name + "(Clone)";
                if (copy is ScriptableObject) { FrameLoop.Send(copy, "Awake"); FrameLoop.Send(copy, "OnEnable"); }
                return copy;
            }

            var pairs = new List<(Component from, Component to)>();
            var root = Build(source, map, pairs);
            root.m_name = source.m_name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map, 0);

            var t = root.m_transform;
            var src = source.m_transform;
            if (parent != null)
            {
                t.m_parent = parent;
                parent.m_children.Add(t);
            }
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (parent != null && worldPositionStays)
            {
                t.position = src.position; t.rotation = src.rotation;
                var ps = parent.lossyScale; var ws = src.lossyScale;
                t.m_localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
            }
            else if (parent == null) { t.m_localPosition = src.position; t.m_localRotation = src.rotation; }
            FrameLoop.Refresh(root);
            return map[original] is Object o ? o : root;
        }

        static GameObject Build(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var c = new GameObject(s.m_name, s.m_transform is RectTransform)
            {
                layer = s.layer, m_active = s.m_active,
            };
            map[s] = c;
            foreach (var comp in s.m_components)
            {
                if (comp.m_destroyed) continue;
                Component to;
                if (comp is Transform) to = c.m_transform;
                else { to = (Component)Create(comp.GetType()); c.Attach(to); }
                map[comp] = to;
                pairs.Add((comp, to));
            }
            foreach (var child in s.m_transform.m_children)
            {
                var cc = Build(child.m_go, map, pairs);
                cc.m_transform.m_parent = c.m_transform;
                c.m_transform.m_children.Add(cc.m_transform);
            }
            return c;
        }

        static object Create(Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            return s_fields[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(from.GetType()))
            {
                var v = Copy(f.GetValue(from), map, depth);
                if (!ReferenceEquals(v, Keep)) f.SetValue(to, v);
            }
        }

        // The copy of one value: Keep when the field should stay as the new object made it
        // (a collection or class that a scene copy doesn't carry).
        static object Copy(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (t.IsValueType) return v;
            // Here, two fields that pointed to one plain object still share a single copy. Without
            // SerializeReference, Unity's serializer gives each field its own separate copy.
            if (map.TryGetValue(v, out var done)) return done;
            if (depth > 10) return Keep;
            if (v is Array a && a.Rank == 1)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (var i = 0; i < a.Length; i++) n.SetValue(Element(a.GetValue(i), map, depth), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                map[v] = n;
                foreach (var e in (IList)v) n.Add(Element(e, map, depth));
                return n;
            }
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.")) || t.IsArray) return Keep;
            // Here, any class outside the System namespaces is deep-copied, whether or not it is
            // marked Serializable. Unity copies only Serializable classes.
            var copy = Create(t);
            map[v] = copy;
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }

        static object Element(object e, Dictionary<object, object> map, int depth)
        {
            var c = Copy(e, map, depth + 1);
            return ReferenceEquals(c, Keep) ? e : c;
        }
    }
}
