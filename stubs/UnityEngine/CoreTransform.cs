// Stand-in for the Unity engine: Transform (the hierarchy, local and world placement) and
// RectTransform (anchors, pivot, size and the rect the UI lays out).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        protected internal Transform() { }

        /// <summary>
        /// This can only be set in this stub, unlike Unity, where it can also be read.
        /// </summary>
        public Vector3 localPosition { set => m_localPosition = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized;
        }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position) => this.position + rotation * Vector3.Scale(lossyScale, position);
        public Vector3 InverseTransformPoint(Vector3 position) => Div(Quaternion.Inverse(rotation) * (position - this.position), lossyScale);
        public Vector3 InverseTransformVector(Vector3 vector) => Div(Quaternion.Inverse(rotation) * vector, lossyScale);
        static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            for (var t = parent; t != null; t = t.m_parent)
                if (t == this) { Debug.LogError("Can't make a transform a child of itself or of its descendants."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            var wasActive = m_go.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                m_localScale = parent == null ? ws : Div(ws, parent.lossyScale);
            }
            if (wasActive != m_go.activeInHierarchy) FrameLoop.Refresh(m_go);
        }
        internal void DetachRaw() { m_parent?.m_children.Remove(this); m_parent = null; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_children) if (c.m_go.m_name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f), m_anchoredPosition;

        internal RectTransform() { }

        /// <summary>
        /// These four properties can only be set in this stub, unlike Unity, where they can also be
        /// read.
        /// </summary>
        public Vector2 anchorMin { set => m_anchorMin = value; }
        public Vector2 anchorMax { set => m_anchorMax = value; }
        public Vector2 pivot { set => m_pivot = value; }
        public Vector2 sizeDelta { set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set { var d = value - offsetMin; m_sizeDelta -= d; m_anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot); }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set { var d = value - offsetMax; m_sizeDelta += d; m_anchoredPosition += Vector2.Scale(d, m_pivot); }
        }
        Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : Vector2.zero;
        // The rect in the transform's own space: its size is sizeDelta plus the share of the parent's
        // rect spanned by the anchors; its origin sits at minus the pivot.
        public Rect rect
        {
            get
            {
                var size = m_sizeDelta + Vector2.Scale(m_anchorMax - m_anchorMin, ParentSize);
                return new Rect(-Vector2.Scale(size, m_pivot), size);
            }
        }
    }
}
